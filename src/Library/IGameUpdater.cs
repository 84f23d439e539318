/*
 * Declares the game client lifecycle: installing a zipped client, choosing locales, fetching CDN
 * records, checking completeness, writing config and realmlist, finding or checking the running
 * executable, clearing the cache and repairing files. Download progress reaches listeners through
 * ProgressChangedEvent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Dalnerex.DTOs;
using Dalnerex.Enums;

namespace Dalnerex.Library;

/// <summary>
/// Carries running totals plus bytes read and time elapsed since the previous report, enough for a
/// listener to compute transfer speed.
/// </summary>
public delegate void ProgressChangedEventHandler(
    object sender,
    long downloadedSoFar,
    long totalSizeToDownload,
    long readBytesFromLastChange,
    TimeSpan elapsedTimeFromLastChange);

public interface IGameUpdater
{
    event ProgressChangedEventHandler ProgressChangedEvent;

    Stopwatch SWSpeed { get; }

    Task DownloadAndExtractZippedClient(Expansion expansion, CancellationToken cancellationToken);

    bool ExistsCorrectWowClient(Expansion expansion);

    Task<List<string>> GetLocales(Expansion expansion, CancellationToken cancellationToken);

    Task DownloadCDNRecords(Expansion expansion, string locale, CancellationToken cancellationToken);

    Task<bool> IsGameFullyDownloaded(Expansion expansion, CancellationToken cancellationToken);

    string GetLocaleFromConfig();

    Task SetupConfigAndRealmlist(Expansion expansion, string realmlist, List<string> availableRealmlists, string locale = null);

    bool TryGetClientExecutable(out string executable);

    void DeleteCache();

    bool IsClientRunning();
    
    void EnsureClientIsNotRunning();

    // ------ Client Repair ---------- //
    Task<List<FileListEntry>> GetClientFilesToUpdateAsync(Expansion expansion, CancellationToken cancellationToken);

    /// <summary>
    /// Accepts entries of the same type GetClientFilesToUpdateAsync returns, so its result can be
    /// passed straight in.
    /// </summary>
    Task UpdateClientFilesAsync(Expansion expansion, List<FileListEntry> filesToUpdate,
        CancellationToken cancellationToken);
}
