/*
 * Keeps a game client folder, which is the process's current directory, in step with remote
 * sources. Vanilla gets a zipped client download, client files come from a JSON list with MD5
 * hashes, and Cata and Mop game data come from a line-based CDN manifest. Downloads resume from
 * what is already on disk: a partial temp zip, a plain partial file, or a sparse file whose
 * trailing bitmap marks completed chunks. Progress goes out through ProgressChangedEvent about
 * once a second, and Mop first asks patch endpoints for its manifest name and CDN base. Config.wtf
 * and realmlist.wtf files, including copies under the Windows VirtualStore, are rewritten for a
 * chosen locale and realmlist.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Extensions.Options;
using Dalnerex.DTOs;
using Dalnerex.Enums;
using Dalnerex.Helpers;
using Dalnerex.Library.Downloader;
using Dalnerex.Settings;

namespace Dalnerex.Library;

internal partial class GameUpdater : IGameUpdater
{
    /// <summary>
    /// Gets the virtual store path where Windows redirects writes from protected folders.
    /// </summary>
    private static readonly string VirtualStorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        $"VirtualStor{"e"}{Path.DirectorySeparatorChar}");

    public bool StopRequested;

    /// <summary>
    /// Client executable names. _clientNames below tries them in the order 64-bit, 32-bit, then the
    /// vanilla name.
    /// </summary>
    private const string CLIENT_NAME = "Wow.exe";
    private const string CLIENT64_NAME = "Wow-64.exe";
    private const string VANILLA_CLIENT_NAME = "WoW.exe";

    private const string CACHE_FOLDER_NAME = "Cache";
    private const string CONFIG_FILE_NAME = "Config.wtf";
    private const string REALMLIST_FILE_NAME = "realmlist.wtf";
    private const string DEFAULT_LOCALE = "enUS";

    private const string CLIENT_FILE_LIST_JSON = "filelist.json";

    private readonly IDownloaderService _downloaderService;
    private readonly DownloadSettings _downloadSettings;
    private readonly Dictionary<Expansion, string> _expansionToManifestName;
    private readonly Dictionary<Expansion, string> _expansionToCDNAddress;
    private readonly Dictionary<Expansion, string> _expansionToClientUrl;
    /// <summary>
    /// File name inside the system temp folder. Its length on disk is the point the zipped-client
    /// download resumes from.
    /// </summary>
    private const string VANILLA_CLIENT_TEMP_ZIP = "ElviVo_vanilla_client.tmp";

    /// <summary>
    /// Raised with the sender, bytes done so far, total bytes, bytes since the last report and the
    /// time since the last report. The copy loops raise it at most about once a second, plus once
    /// at the end.
    /// </summary>
    public event ProgressChangedEventHandler? ProgressChangedEvent;
    public Stopwatch SWSpeed { get; private set; }

    /// <summary>
    /// Builds three per-expansion lookups from settings. Vanilla appears only in the client URL
    /// map, so passing it where the CDN or manifest map is read throws KeyNotFoundException.
    /// </summary>
    public GameUpdater(IDownloaderService downloaderService, IOptions<DownloadSettings> downloadSettings)
    {
        _downloaderService = downloaderService;
        _downloadSettings = downloadSettings.Value;
        SWSpeed = new Stopwatch();

        _expansionToManifestName = new Dictionary<Expansion, string>
        {
            { Expansion.Cata, _downloadSettings.CataManifest },
            { Expansion.Mop, _downloadSettings.MopManifest }
        };
        _expansionToCDNAddress = new Dictionary<Expansion, string>
        {
            { Expansion.Cata, _downloadSettings.CDNCata },
            { Expansion.Mop, _downloadSettings.CDNMop }
        };
        _expansionToClientUrl = new Dictionary<Expansion, string>
        {
            { Expansion.Cata, _downloadSettings.ClientCataAddress },
            { Expansion.Mop, _downloadSettings.ClientMopAddress },
            { Expansion.Vanilla, _downloadSettings.ClientVanillaAddress }
        };
    }

    /// <summary>
    /// Downloads the expansion's zipped client to a temp file, resuming from the file's length,
    /// then unpacks it into the current directory. Example with a remote size of 5,000,000: a
    /// 2,000,000-byte temp file resumes at byte 2,000,000; a 6,000,000-byte one is deleted and the
    /// download restarts at 0; exactly 5,000,000 is extracted with no download.
    /// </summary>
    public async Task DownloadAndExtractZippedClient(Expansion expansion, CancellationToken cancellationToken)
    {
        var url = _expansionToClientUrl[expansion];
        var tempZipPath = Path.Combine(Path.GetTempPath(), VANILLA_CLIENT_TEMP_ZIP);


        var (downloadedBytes, totalBytes) = await GetZippedClientDownloadedAndTotalBytes(expansion, cancellationToken);

        if (downloadedBytes > totalBytes)
        {
            // The old file has been updated.
            File.Delete(tempZipPath);
            downloadedBytes = 0;
        }
        else if (downloadedBytes == totalBytes)
        {
            ExtractAndDeleteZip(tempZipPath);
            return;
        }

        // The stream starts at downloadedBytes, which equals the temp file's length because the
        // file is opened in Append mode next.
        await using var httpStream = await _downloaderService.GetGameFileStream(url, downloadedBytes, cancellationToken);
        // The stream is closed before extraction, so the zip is whole on disk when it is read.
        await using var fileStream = new FileStream(tempZipPath, FileMode.Append, FileAccess.Write, FileShare.Delete);

        // 64 KiB copy buffer. sw and readSinceLastProgressChanged measure the bytes in each
        // reporting window, so listeners can derive a speed.
        var buffer = new byte[65536];
        long totalRead = downloadedBytes;
        var sw = Stopwatch.StartNew();
        int readSinceLastProgressChanged = 0;
        int read;
        while ((read = await httpStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
        {
            await fileStream.WriteAsync(buffer, 0, read, cancellationToken);
            totalRead += read;
            readSinceLastProgressChanged += read;

            // Reports only once a second has passed, then starts a new window. A fast link
            // therefore fires one event per second, not one per 64 KiB read.
            if (sw.Elapsed.TotalSeconds >= 1)
            {
                ProgressChangedEvent?.Invoke(this, totalRead, totalBytes, readSinceLastProgressChanged, sw.Elapsed);
                sw.Restart();
                readSinceLastProgressChanged = 0;
            }
        }

        // The final report covers the bytes of the last partial window, so totalRead ends at the
        // full size.
        ProgressChangedEvent?.Invoke(this, totalRead, totalBytes, readSinceLastProgressChanged, sw.Elapsed);
        await fileStream.DisposeAsync();
        ExtractAndDeleteZip(tempZipPath);
    }


    /// <summary>
    /// Returns the entries of the remote filelist.json that must be fetched: those missing locally
    /// or whose MD5 differs. Names containing ".wtf" are fetched only when missing, so existing
    /// settings files stay as they are even if their hashes differ.
    /// </summary>
    public async Task<List<FileListEntry>> GetClientFilesToUpdateAsync(Expansion expansion, CancellationToken cancellationToken)
    {
        // Vanilla will not be supported for this endpoint
        if (expansion == Expansion.Vanilla)
            return [];

        var url = _expansionToClientUrl[expansion];
        // The JSON list sits at the expansion's client URL, the same base the files are later
        // downloaded from.
        await using var jsonStream = await _downloaderService.GetStream(url + CLIENT_FILE_LIST_JSON, cancellationToken);

        // A JSON null deserializes to null and raises the exception here.
        var remote = await JsonSerializer.DeserializeAsync<List<FileListEntry>>(jsonStream, cancellationToken: cancellationToken)
                     ?? throw new("Failed to parse file list JSON.");

        var filesToUpdate = new List<FileListEntry>();

        foreach (var entry in remote)
        {
            // This name may appear in the remote list, but it is never compared or downloaded.
            if (entry.FileName.Equals("jsonGen.ps1", StringComparison.OrdinalIgnoreCase))
                continue;

            // Paths are checked relative to the current directory, the same base that
            // UpdateClientFilesAsync writes into.
            var localExists = File.Exists(entry.FileName);


            // Contains is used, not EndsWith, so any name with ".wtf" anywhere in it takes this
            // branch.
            if (entry.FileName.Contains(".wtf"))
            {
                if (!localExists)
                    filesToUpdate.Add(entry);

            }
            else if (!localExists || !await VerifyFileMd5Async(entry.FileName, entry.Md5))
            {
                // The local MD5 is computed only when the file exists, because the || stops at the
                // first true operand.
                filesToUpdate.Add(entry);
            }
        }

        return filesToUpdate;
    }


    /// <summary>
    /// Updates local client files by downloading any missing or outdated files.
    /// </summary>
    /// <param name="expansion">Name of the expansion, like 'cata'</param>
    /// <param name="filesToUpdate">List of files that need to be downloaded.</param>
    /// <param name="cancellationToken">Token to cancel the operation.</param>
    public async Task UpdateClientFilesAsync(Expansion expansion, List<FileListEntry> filesToUpdate, CancellationToken cancellationToken)
    {
        // Files are fetched one after another, each name joined as given to the client URL.
        var url = _expansionToClientUrl[expansion];

        foreach (var entry in filesToUpdate)
        {
            // Throws IOException when an entry resolves outside the current directory, which stops
            // the loop. Files written before it stay on disk.
            var filePath = GetPathInsideCurrentDirectory(entry.FileName);
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            await using var fileStream = await _downloaderService.GetStream(url + entry.FileName, cancellationToken);
            // File.Create truncates an existing file, so each entry is rewritten whole rather than
            // resumed.
            await using var outStream = File.Create(filePath);
            await fileStream.CopyToAsync(outStream, cancellationToken);
        }
    }


    /// <summary>
    /// Checks if the expected WoW client executable exists in the current directory and matches the expected version.
    /// </summary>
    /// <param name="expansion">Expansion whose client version is expected.</param>
    /// <returns>True if the client is found and matches the expected version; otherwise, false.</returns>
    /// <exception cref="Exception">Thrown when a client is found, but its version does not match the expected one.</exception>
    public bool ExistsCorrectWowClient(Expansion expansion)
    {
        // Takes the first name that exists, in the order 64-bit, 32-bit, vanilla, so only that
        // executable's version is checked.
        string? clientPath = _clientNames.FirstOrDefault(File.Exists);
        if (clientPath == null) // we don't have correct Wow.exe
            return false;

        // We have correct Wow.exe, but is it from the correct version?
        var version = FileVersionInfo.GetVersionInfo(clientPath);
        var actualVersion = $"{version.FileMajorPart}.{version.FileMinorPart}.{version.FileBuildPart}";
        var expectedVersion = WowVersionHelpers.ExpansionToStringVersion[expansion];
        // A mismatch throws instead of returning false, so callers such as IsGameFullyDownloaded
        // pass the exception on.
        if (actualVersion != expectedVersion)
        {
            throw new Exception($"Detected WoW version {actualVersion}, but expected {expectedVersion} at {Environment.CurrentDirectory}.{Environment.NewLine}" +
                                $"Use a different folder or delete this version.");
        }

        return true;
    }

    /// <summary>
    /// Retrieves all available locales from the CDN manifest.
    /// </summary>
    /// <param name="expansion">Expansion name</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>A list of locale identifiers; for other expansions than Cata, a list containing the locale from the config</returns>
    public async Task<List<string>> GetLocales(Expansion expansion, CancellationToken cancellationToken)
    {
        // Cata reads its locales from the CDN manifest. Every other expansion gets just the locale
        // from Config.wtf.
        var locales = new List<string>();

        if (expansion == Expansion.Cata)
        {
            await using var manifestFilesStream = await _downloaderService.GetStream(_expansionToCDNAddress[expansion] + _expansionToManifestName[expansion], cancellationToken);

            using var manifestStreamReader = new StreamReader(manifestFilesStream);
            // One entry is added per matching line with no de-duplication, so a locale listed
            // twice appears twice.
            while (await manifestStreamReader.ReadLineAsync(cancellationToken) is { } line)
            {
                var match = ManifestLocaleRegex().Match(line);
                if (match.Success)
                {
                    var locale = match.Groups[1].Value;
                    locales.Add(locale);
                }
            }
        }
        else
        {
            locales.Add(GetLocaleFromConfig());
        }

        // Sorted with the default string comparer before returning.
        locales.Sort();
        return locales;
    }

    /// <summary>
    /// Downloads and verifies CDN records for the specified expansion and locale from a remote manifest.
    /// </summary>
    /// <param name="expansion">Expansion name like 'Cata'.</param>
    /// <param name="locale">The localization.</param>
    /// <param name="cancellationToken">Token to cancel the operation.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    public async Task DownloadCDNRecords(Expansion expansion, string locale, CancellationToken cancellationToken)
    {
        // Checked once here and again before every file, so a client started mid-download stops
        // the run at the next file.
        EnsureClientIsNotRunning();

        // For Mop this can contact the patch endpoints and replace both values.
        var (cdnBase, manifestFileName) = await GetCDNBaseAndManifestFileName(expansion, locale, cancellationToken);

        await using var manifestFilesStream = await _downloaderService.GetStream(cdnBase + manifestFileName, cancellationToken);

        using var manifestStreamReader = new StreamReader(manifestFilesStream);
        // Keeps only the records for this locale or with no locale.
        // HandleExistingFilesAndUpdateRecords then sets how much of each is already on disk,
        // truncating or deleting sparse files as needed.
        var manifestRecords = await ParseManifestFileForLocale(manifestStreamReader, locale, cancellationToken);
        await HandleExistingFilesAndUpdateRecords(manifestRecords.Records);

        // Progress starts from the bytes already present, so reports show the share of the whole
        // manifest, not just this run.
        var totalBytesDownloaded = manifestRecords.Records.Sum(o => o.AlreadyDownloadedBytes);
        // One stopwatch serves all files. Start on a running stopwatch does nothing, so a
        // reporting window carries over from one file to the next.
        var stopwatch = new Stopwatch();

        foreach (var record in manifestRecords.Records.Where(o => !o.IsFullyDownloaded))
        {
            EnsureClientIsNotRunning();

            var recordPath = GetPathInsideCurrentDirectory(record.Name);
            // A .lock file beside the target marks it as in use. Finding one aborts the whole
            // download with an exception.
            var filename = recordPath + ".lock";
            if (File.Exists(filename))
            {
                throw new(
                    $"The file is being used by the game! Please stop the game or delete {Path.GetFileName(filename)} before running the downloader.");
            }

            var fileInfo = new FileInfo(recordPath);
            // Saved so that a read-only flag can be cleared for writing and restored in the
            // finally block.
            var oldFileInfoAttributes = fileInfo.Attributes;

            try
            {
                if (fileInfo.Exists)
                    fileInfo.Attributes &= ~FileAttributes.ReadOnly;

                // Requests the file from the already-downloaded offset. The Append-mode writes
                // below continue exactly where the kept bytes end, which HandleSparseFile ensures
                // by truncating.
                await using var fileStream = await _downloaderService.GetGameFileStream(cdnBase, record.Name, record.AlreadyDownloadedBytes, cancellationToken);

                // The directory is created only after the request succeeds, so a 404 leaves no new
                // empty folder.
                Directory.CreateDirectory(Path.GetDirectoryName(recordPath) ?? throw new("Failed getting directory name from record. Name: " + record.Name));
                // FileShare.None keeps other handles off the file while it is written.
                await using var outputFile = fileInfo.Open(FileMode.Append, FileAccess.Write, FileShare.None);

                var buffer = new byte[65536];
                var readSinceLastProgressChanged = 0;

                stopwatch.Start();

                int read;
                while ((read = await fileStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) != 0)
                {
                    // Elapsed is read before the write, so the reported time does not include that
                    // write.
                    var elapsedTime = stopwatch.Elapsed;

                    await outputFile.WriteAsync(buffer, 0, read, cancellationToken);

                    readSinceLastProgressChanged += read;
                    totalBytesDownloaded += read;

                    if (elapsedTime.TotalSeconds >= 1)
                    {
                        ProgressChangedEvent?.Invoke(this, totalBytesDownloaded, manifestRecords.TotalSizeInBytes, readSinceLastProgressChanged, elapsedTime);
                        stopwatch.Restart();
                        readSinceLastProgressChanged = 0;
                    }
                }
            }
            catch (HttpRequestException vc) when (vc.StatusCode == HttpStatusCode.NotFound)
            {
                // CDN added unknown file. File has probably been deleted after the manifest has been constructed by CDN.
            }
            finally
            {
                // Restores the attributes captured before the download, which puts back a
                // read-only flag cleared above.
                if (fileInfo.Exists)
                    fileInfo.Attributes = oldFileInfoAttributes;
            }
        }
    }

    /// <summary>
    /// Checks whether the game is fully downloaded and matches expected file sizes
    /// based on the expansion and configured locale.
    /// </summary>
    /// <param name="expansion">Name of the expansion, like 'Cata'</param>
    public async Task<bool> IsGameFullyDownloaded(Expansion expansion, CancellationToken cancellationToken)
    {
        // Runs first, so a client of the wrong version throws before any download state is
        // checked.
        var clientExists = ExistsCorrectWowClient(expansion);
        if (expansion == Expansion.Vanilla)
        {
            // For Vanilla, progress reflects only the temp zip against the remote size. The return
            // value depends on the executable alone.
            var (downloadedBytes, totalBytes) = await GetZippedClientDownloadedAndTotalBytes(expansion, cancellationToken);
            ProgressChangedEvent?.Invoke(this, downloadedBytes, totalBytes, 0, TimeSpan.Zero);

            return clientExists;
        }

        // Uses the locale stored in Config.wtf, or enUS when there is none.
        var locale = GetLocaleFromConfig();

        var (cdnBase, manifestFileName) = await GetCDNBaseAndManifestFileName(expansion, locale, cancellationToken);
        await using var manifestFilesStream = await _downloaderService.GetStream(cdnBase + manifestFileName, cancellationToken);

        using var manifestStreamReader = new StreamReader(manifestFilesStream);
        var manifestRecords = await ParseManifestFileForLocale(manifestStreamReader, locale, cancellationToken);

        // Runs the same on-disk scan as DownloadCDNRecords, so this check can also truncate or
        // delete the sparse files it finds.
        await HandleExistingFilesAndUpdateRecords(manifestRecords.Records);
        var totalBytesDownloaded = manifestRecords.Records.Sum(o => o.AlreadyDownloadedBytes);
        // A single report with zero speed fields, so listeners can show the current completion.
        ProgressChangedEvent?.Invoke(this, totalBytesDownloaded, manifestRecords.TotalSizeInBytes, 0, TimeSpan.Zero);

        // True only when every manifest record is complete and a matching client exists. An empty
        // record list satisfies the first part.
        return manifestRecords.Records.All(o => o.IsFullyDownloaded) && clientExists;
    }

    /// <summary>
    /// Retrieves the current locale setting from the Config.wtf file.
    /// </summary>
    public string GetLocaleFromConfig()
    {
        // The WTF path is relative to the current directory.
        if (File.Exists(Path.Combine("WTF", CONFIG_FILE_NAME)))
        {
            // The last matching line wins. The match ignores case and needs the whole line to be
            // SET locale with a double-quoted value.
            var lastLocaleMatch = File.ReadLines(Path.Combine("WTF", CONFIG_FILE_NAME))
                .Select(l => LocaleFromConfigRegex().Match(l))
                .LastOrDefault(m => m.Success);

            if (lastLocaleMatch != null)
                return lastLocaleMatch.Groups[1].Value;
        }

        return DEFAULT_LOCALE;
    }

    /// <summary>
    /// Updates Config.wtf and realmlist.wtf files with the desired locale and realmlist.
    /// </summary>
    public async Task SetupConfigAndRealmlist(Expansion expansion, string realmlist, List<string> availableRealmlists, string? locale = null)
    {
        // An unknown realmlist is replaced by the first available one. An empty list makes First
        // throw InvalidOperationException.
        if (!availableRealmlists.Contains(realmlist))
            realmlist = availableRealmlists.First(); // If realmlist is not valid, we set a default one.

        // Maps the current directory into the VirtualStore. Example: C:\Games\Client has root C:\,
        // which leaves Games\Client to be joined under VirtualStorePath.
        var rootPath = Path.GetPathRoot(Environment.CurrentDirectory) ?? throw new("Failed getting path root. CurrentDirectory: " + Environment.CurrentDirectory);
        var remainingPath = Environment.CurrentDirectory.Substring(rootPath.Length);
        var virtualPath = Path.Combine(VirtualStorePath, remainingPath);

        // Finds every Config.wtf and realmlist.wtf in any subfolder of the current directory.
        var configFilePaths = Directory.GetFiles(Environment.CurrentDirectory, CONFIG_FILE_NAME, SearchOption.AllDirectories)
            .ToList();

        var realmlistFilePaths = Directory.GetFiles(Environment.CurrentDirectory, REALMLIST_FILE_NAME, SearchOption.AllDirectories)
            .ToList();

        // Files under the VirtualStore copy are added, so redirected copies get the same edits.
        if (Directory.Exists(virtualPath))
        {
            configFilePaths = configFilePaths
                .Concat(Directory.GetFiles(virtualPath, CONFIG_FILE_NAME, SearchOption.AllDirectories))
                .ToList();
            realmlistFilePaths = realmlistFilePaths
                .Concat(Directory.GetFiles(virtualPath, REALMLIST_FILE_NAME, SearchOption.AllDirectories))
                .ToList();
        }

        foreach (var configFile in configFilePaths)
        {
            var lines = (await File.ReadAllLinesAsync(configFile)).ToList();

            var localeUpdated = false;
            var realmlistUpdated = false;

            // Only the first SET locale line and the first SET realmlist line are rewritten; later
            // duplicates stay as they are. A null or blank locale leaves locale lines untouched.
            for (var i = 0; i < lines.Count; i++)
            {
                if (!localeUpdated && !string.IsNullOrWhiteSpace(locale) && lines[i].StartsWith("SET locale", StringComparison.OrdinalIgnoreCase))
                {
                    lines[i] = "SET locale \"" + locale + "\"";
                    localeUpdated = true;
                }
                else if (!realmlistUpdated && !string.IsNullOrWhiteSpace(realmlist) && lines[i].StartsWith("SET realmlist", StringComparison.OrdinalIgnoreCase))
                {
                    lines[i] = "SET realmlist \"" + realmlist + "\"";
                    realmlistUpdated = true;
                }
            }

            // Settings not found in the file are appended at the end.
            if (!localeUpdated && !string.IsNullOrWhiteSpace(locale))
            {
                lines.Add("SET locale \"" + locale + "\"");
            }

            if (!realmlistUpdated && !string.IsNullOrWhiteSpace(realmlist))
            {
                lines.Add("SET realmlist \"" + realmlist + "\"");
            }

            // The whole file is written back with the edited lines.
            await File.WriteAllLinesAsync(configFile, lines);
        }

        foreach (var realmlistFile in realmlistFilePaths)
        {
            // Cata's realmlist.wtf also gets a patchlist line, while other expansions get only the
            // realmlist line. Either way the file is overwritten entirely.
            if (expansion == Expansion.Cata)
            {
                await File.WriteAllLinesAsync(realmlistFile, ["set realmlist " + realmlist, "set patchlist localhost"]);
            }
            else
            {
                await File.WriteAllLinesAsync(realmlistFile, ["set realmlist " + realmlist]);
            }
        }
    }

    /// <summary>
    /// Prefers the 64-bit executable on a 64-bit OS, then the 32-bit one; the vanilla name is not
    /// checked here. Names are relative to the current directory.
    /// </summary>
    public bool TryGetClientExecutable(out string? executable)
    {
        if (Environment.Is64BitOperatingSystem && File.Exists(CLIENT64_NAME))
        {
            executable = CLIENT64_NAME;
            return true;
        }
        else if (File.Exists(CLIENT_NAME))
        {
            executable = CLIENT_NAME;
            return true;
        }

        executable = null;
        return false;
    }

    /// <summary>
    /// Deletes the Cache folder under the current directory with all its contents. Nothing happens
    /// when the folder is absent.
    /// </summary>
    public void DeleteCache()
    {
        if (Directory.Exists(CACHE_FOLDER_NAME))
        {
            Directory.Delete(CACHE_FOLDER_NAME, true);
        }
    }

    /// <summary>
    /// Checks if the World of Warcraft client is currently running from the current directory.
    /// </summary>
    public bool IsClientRunning()
    {
        var isRunning = false;
        // Looks up processes by each client name without its extension. A process counts only if
        // its main module lives in the current directory, compared ignoring case.
        foreach (var process in _clientNames.Select(Path.GetFileNameWithoutExtension).SelectMany(Process.GetProcessesByName))
        {
            try
            {
                // Reading another process's MainModule can throw Win32Exception; the catch below
                // skips such processes.
                string? mainModulePath = process.MainModule?.FileName;
                if (string.IsNullOrWhiteSpace(mainModulePath))
                {
                    continue;
                }

                string? mainModuleDirectory = Path.GetDirectoryName(mainModulePath);
                if (mainModuleDirectory != null && mainModuleDirectory.Equals(Environment.CurrentDirectory, StringComparison.InvariantCultureIgnoreCase))
                    isRunning = true;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Probably access denied.
                continue;
            }
            finally
            {
                // The loop never breaks early, so every process object returned is disposed.
                process.Dispose();
            }
        }

        return isRunning;
    }

    /// <summary>
    /// Ensures the WoW client is not running before performing a client-related operation.
    /// Throws an exception if the client is active.
    /// </summary>
    public void EnsureClientIsNotRunning()
    {
        if (IsClientRunning())
        {
            throw new("A wow client launched from " + Environment.CurrentDirectory + " is currently running.");
        }
    }

    /// <summary>
    /// Retrieves CDN base and manifest file name depending on the expansion.
    /// </summary>
    private async Task<(string CdnBase, string ManifestFileName)> GetCDNBaseAndManifestFileName
        (Expansion expansion, string locale, CancellationToken cancellationToken)
    {
        // Settings supply the defaults, and both lookups throw KeyNotFoundException for Vanilla.
        var cdnBase = _expansionToCDNAddress[expansion];
        var manifestName = _expansionToManifestName[expansion];

        if (expansion == Expansion.Mop)
        {
            // Only Mop asks the patch endpoints. Each value they return replaces its default, and
            // a null keeps the default.
            var dto = await DownloadPatchContent(locale, cancellationToken);

            if (dto.CdnBase != null)
                cdnBase = dto.CdnBase;

            if (dto.ManifestName != null)
                manifestName = dto.ManifestName;
        }

        return (cdnBase, manifestName);
    }

    /// <summary>
    /// Posts an XML version request to each configured Mop patch URL in turn and reads the manifest
    /// name and CDN base from the response. Any value it cannot find is returned as null.
    /// </summary>
    private async Task<PatchContentDto> DownloadPatchContent(string locale, CancellationToken cancellationToken)
    {
        string? manifestFileName = null;
        string? cdnBase = null;

        // The locale is written through XText, which escapes markup characters such as & and <.
        var patchRequestXml = $"""
                               <version program="WoW"><record program="Bnet" component="Win" version ="1" /><record program="WoW" component="{new XText(locale)}" version="4" /></version>
                               """;
        var patchBytes = Encoding.UTF8.GetBytes(patchRequestXml);

        var retries = 0;
        // The loop ends at the first endpoint that answers without an HttpRequestException,
        // whether or not its response holds a usable record.
        foreach (var url in _downloadSettings.MopPatchUrls)
        {
            try
            {
                await using var patchStream = await _downloaderService.PostPatchContentStream(url, patchBytes, cancellationToken);

                var xml = await XDocument.LoadAsync(patchStream, LoadOptions.None, cancellationToken);
                var record = xml.Descendants("record").FirstOrDefault(e =>
                    "WoW".Equals(e.Attribute("program")?.Value, StringComparison.OrdinalIgnoreCase)
                    && locale.Equals(e.Attribute("component")?.Value, StringComparison.OrdinalIgnoreCase));

                // When no record matches both program and locale, the method stops trying and both
                // values stay null.
                if (record == null) break;

                // The record text is ';'-separated: field 0 is the host for the config request,
                // and fields 2 and 3 are the config id and release channel. Example:
                // "h;x;abc;live" gives manifest "wow-live-abc.mfil" and a config request to h.
                var parts = record.Value.Trim().Split(';');
                if (parts.Length < 4) break;

                var configId = parts[2];
                var releaseChannel = parts[3];
                manifestFileName = $"wow-{releaseChannel}-{configId}.mfil";

                var patchHostPort = parts[0];

                // When the patch endpoint was reached over https, the config host is upgraded to
                // https as well.
                if (url.StartsWith("https:"))
                    patchHostPort = EnsureHttps(patchHostPort);

                await using var configStream = await _downloaderService.GetStream(patchHostPort, cancellationToken);
                var cfgXml = await XDocument.LoadAsync(configStream, LoadOptions.None, CancellationToken.None);
                // The CDN base comes from the url attribute of the server element with a fixed id.
                // If that element is absent, cdnBase stays null.
                var server = cfgXml.Descendants("server")
                    .FirstOrDefault(e => "twinwind".Equals(e.Attribute("id")?.Value, StringComparison.OrdinalIgnoreCase));

                if (server != null)
                {
                    cdnBase = server.Attribute("url")?.Value;
                }

                break;
            }
            catch (HttpRequestException ex)
            {
                // Failures are counted, and the exception is rethrown only when every URL has
                // failed. With an empty URL list the loop never runs and both values stay null.
                retries++;

                // Throw only if we get erroneous status code from all endpoints
                if (retries == _downloadSettings.MopPatchUrls.Count)
                    throw;
            }
        }

        return new(cdnBase, manifestFileName);
    }


    private static string EnsureHttps(string url) => url.StartsWith("http://")
        ? "https://" + url.Substring("http://".Length)
        : url.StartsWith("https://")
            ? url
            : "https://" + url;


    /// <summary>
    /// Streams a line-based manifest in which "file=" starts a record and tab-indented "size=" and
    /// "path=locale_" lines add to it. A record is stored when the next "file=" line or the end of
    /// the stream arrives. Records are kept if their size is above zero and their locale matches or
    /// is absent; the locale comes from the first folder under Data/ or from the path line.
    /// </summary>
    private static async Task<ManifestFile> ParseManifestFileForLocale(StreamReader streamReader, string locale, CancellationToken cancellationToken)
    {
        // Parse .mfil manifest file.
        // Process CDN manifest directly as a stream so we don't need to store it as an entire file. (They can be quite big)

        var records = new List<ManifestFileRecord>();
        string? fileName = null;
        long? size = null;
        string? fileLocale = null;
        string? localeFromPath = null;
        long totalSize = 0;

        while (await streamReader.ReadLineAsync(cancellationToken) is { } line)
        {
            if (line.StartsWith("file="))
            {
                // A new "file=" line first commits the pending record, then starts the next one.
                if (IsRecordForLocale(fileName, size, fileLocale, localeFromPath))
                {
                    records.Add(new(fileName, size.Value));
                    totalSize += size.Value;
                }

                fileName = line.Substring("file=".Length);
                // For names starting with "Updates/", size and locale fields are not reset, so
                // they keep the previous values unless later lines set them.
                if (!fileName.StartsWith("Updates/"))
                {
                    size = null;
                    localeFromPath = null;

                    var match = ManifestFileLocaleDataRegex().Match(fileName);
                    if (match.Success)
                        fileLocale = match.Groups[1].Value;
                    else
                        fileLocale = null;
                }
            }
            else if (line.StartsWith("\tsize="))
                size = long.Parse(line.Substring("\tsize=".Length));
            else if (line.StartsWith("\tpath=locale_"))
                localeFromPath = line.Substring("\tpath=locale_".Length);
        }

        // Commits the last record, which has no following "file=" line.
        if (IsRecordForLocale(fileName, size, fileLocale, localeFromPath))
        {
            records.Add(new(fileName, size.Value));
            totalSize += size.Value;
        }

        return new(totalSize, records);

        // Example with locale enUS: "Data/enUS/x" or a "path=locale_enUS" line is kept,
        // "Data/deDE/x" is dropped, and a file with no locale at all is kept. A missing or zero
        // size drops any record.
        bool IsRecordForLocale(string? recordName, long? recordSize, string? recordLocale, string? pathLocale) =>
            recordName != null && recordSize is > 0 &&
            ((recordLocale == null && pathLocale == null)
             || locale.Equals(recordLocale, StringComparison.OrdinalIgnoreCase)
             || locale.Equals(pathLocale, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Works out how much of a possibly sparse file can be kept and returns that offset. A file of
    /// expectedSize data bytes, plus one bitmap byte per 128 KiB chunk, plus 24 more bytes is
    /// scanned; any other length starts over at 0. A result of 0 deletes the file, and any other
    /// result restores its original attributes.
    /// </summary>
    private static async Task<long> HandleSparseFile(FileInfo fileInfo, long expectedSize)
    {
        // handles the case where the file is in fact a sparse file and needs special handling.
        var oldFileInfoAttributes = fileInfo.Attributes;
        // ReadOnly is cleared so the file can be opened for writing, truncated or deleted. The
        // original attributes are put back on a file that is kept.
        fileInfo.Attributes &= ~FileAttributes.ReadOnly;

        const int blockSize = 0x20000; // This is from CDN client

        // Ceiling division. Example: 300,000 bytes need 3 chunks, so the recognised length is
        // 300,000 + 3 + 24 = 300,027.
        var chunks = (expectedSize + blockSize - 1) / blockSize;
        long downloadOffset;

        if (fileInfo.Length != expectedSize + chunks + 24)
        {
            // this is a real sparse file with gaps, start from the beginning as we would end up with a corrupt file otherwise.
            downloadOffset = 0;
        }
        else
        {
            await using var fileStream = fileInfo.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            // The bitmap bytes begin right after the data.
            fileStream.Position = expectedSize;

            downloadOffset = expectedSize;

            // A byte of 255 means the chunk is complete, and the first other byte decides the
            // offset. If every chunk reads 255, downloadOffset stays at expectedSize and nothing
            // is truncated.
            for (var i = 0L; i < chunks; i++)
            {
                var readAtByte = fileStream.ReadByte();

                // indicates the end of the mappings, we need to download everything after this point.
                if (readAtByte != 255)
                {
                    // Each low-order set bit adds 16 KiB, and eight bits make one chunk. Example:
                    // chunk 1 with byte 0x07 gives 131,072 + 3 × 16,384 = 180,224. A byte of 0, or
                    // the end of the stream, keeps the chunk start.
                    downloadOffset = i * blockSize;

                    if (readAtByte != -1 && readAtByte != 0) // counts the bits in the byte
                        for (; (readAtByte & 1) != 0; readAtByte >>= 1)
                            downloadOffset += 0x4000; // 16 kb per bit

                    // An offset of 0 leads to deletion below. An offset at or past the data size
                    // leaves the file as it is.
                    if (downloadOffset == 0 || downloadOffset >= expectedSize)
                        break;

                    // Truncating drops the bitmap and the incomplete tail, so appended bytes
                    // continue at the offset.
                    fileStream.SetLength(downloadOffset);
                    break;
                }
            }
        }

        if (downloadOffset == 0)
            fileInfo.Delete();
        else
            fileInfo.Attributes = oldFileInfoAttributes;

        return downloadOffset;
    }

    /// <summary>
    /// Sets AlreadyDownloadedBytes for each record from the file on disk. It is 0 when the file is
    /// missing and the file length for a plain file no larger than expected. HandleSparseFile
    /// decides when the file is flagged sparse with a different length, or is larger than expected.
    /// </summary>
    private static async Task HandleExistingFilesAndUpdateRecords(List<ManifestFileRecord> records)
    {
        foreach (var record in records)
        {
            long alreadyDownloaded;
            var fileInfo = new FileInfo(GetPathInsideCurrentDirectory(record.Name));
            if (fileInfo.Exists)
            {
                // if the file is larger than expected, then it's 99% a sparse file... (but with encoding-pack it will require more different handling)
                if (((fileInfo.Attributes & FileAttributes.SparseFile) != 0 && fileInfo.Length != record.SizeInBytes) ||
                    fileInfo.Length > record.SizeInBytes)
                {
                    // handles the case where the file is in fact a sparse file and needs special handling.
                    alreadyDownloaded = await HandleSparseFile(fileInfo, record.SizeInBytes);
                }
                else
                {
                    // A shorter plain file is treated as a prefix of the data and resumed from its
                    // end; one of equal length counts as complete.
                    alreadyDownloaded = fileInfo.Length;
                }
            }
            else
            {
                alreadyDownloaded = 0;
            }

            record.AlreadyDownloadedBytes = alreadyDownloaded;
        }
    }

    /// <summary>
    /// Pairs the local temp zip length, or 0 if absent, with the remote size from the downloader.
    /// Extracted files are not looked at.
    /// </summary>
    private async Task<(long Downloaded, long Total)> GetZippedClientDownloadedAndTotalBytes(Expansion expansion, CancellationToken cancellationToken)
    {
        var url = _expansionToClientUrl[expansion];
        var tempZipPath = Path.Combine(Path.GetTempPath(), VANILLA_CLIENT_TEMP_ZIP);

        var totalBytes = await _downloaderService.GetFileSize(url, cancellationToken);

        long downloadedBytes = 0;
        if (File.Exists(tempZipPath))
        {
            var fileInfo = new FileInfo(tempZipPath);
            downloadedBytes = fileInfo.Length;
        }

        return (downloadedBytes, totalBytes);
    }

    /// <summary>
    /// Extracts every file entry into the current directory, overwriting existing files, then
    /// deletes the archive. Directory entries are skipped because parent folders are created for
    /// each file.
    /// </summary>
    private static void ExtractAndDeleteZip(string zipFilePath)
    {
        using (var archive = ZipFile.OpenRead(zipFilePath))
        {
            // Top-level folders of the archive. A single one means the content is wrapped like:
            // World of Warcraft - 1.12.1 (folder)
            //  - content ...
            var expectedTopLevelFoldersLength = archive.Entries
                .Select(e => e.FullName.Split(['/'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault())
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .ToList();

            // A single distinct first segment means everything sits under one folder, which is
            // stripped: "Top/Data/a.mpq" becomes "Data/a.mpq". With more than one, names are used
            // as stored.
            if (expectedTopLevelFoldersLength.Count == 1)
            {
                var topFolder = expectedTopLevelFoldersLength[0];
                string prefix = topFolder + "/";

                foreach (var entry in archive.Entries)
                {
                    // Skip directory entries
                    if (entry.FullName.EndsWith('/'))
                        continue;

                    string relativePath = entry.FullName.Substring(prefix.Length);
                    // An entry that resolves outside the current directory throws IOException and
                    // stops extraction, so the zip is not deleted.
                    string targetPath = GetPathInsideCurrentDirectory(relativePath);

                    var directory = Path.GetDirectoryName(targetPath);
                    if (!string.IsNullOrWhiteSpace(directory))
                        Directory.CreateDirectory(directory);

                    entry.ExtractToFile(targetPath, overwrite: true);
                }
            }
            else
            {
                foreach (var entry in archive.Entries)
                {
                    // Skip directory entries
                    if (entry.FullName.EndsWith('/'))
                        continue;

                    string relativePath = entry.FullName;
                    string targetPath = GetPathInsideCurrentDirectory(relativePath);

                    var directory = Path.GetDirectoryName(targetPath);
                    if (!string.IsNullOrWhiteSpace(directory))
                        Directory.CreateDirectory(directory);

                    entry.ExtractToFile(targetPath, overwrite: true);
                }
            }
        }

        // Runs only after every entry is written, so a failed extraction leaves the zip in place
        // for the next attempt.
        File.Delete(zipFilePath);
    }

    /// <summary>
    /// Resolves a relative path against the current directory and throws IOException unless the
    /// result lies inside it. Example with base C:\G: "Data\a" gives C:\G\Data\a, while "..\x"
    /// gives C:\x and throws. The check ignores case, and the directory itself fails because it
    /// lacks the trailing separator.
    /// </summary>
    private static string GetPathInsideCurrentDirectory(string relativePath)
    {
        var basePath = Path.GetFullPath(Environment.CurrentDirectory);
        var fullPath = Path.GetFullPath(relativePath, basePath);
        var baseWithSeparator = Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(baseWithSeparator, StringComparison.OrdinalIgnoreCase))
            throw new IOException($"Path '{relativePath}' resolves outside of {basePath}.");
        return fullPath;
    }


    /// <summary>
    /// Matches whole manifest lines starting "serverpath=locale_" and captures the rest of the line
    /// as the locale.
    /// </summary>
    [GeneratedRegex("^serverpath=locale_(.+)$")]
    private static partial Regex ManifestLocaleRegex();

    /// <summary>
    /// Matches a whole line, ignoring case, with a double-quoted value that contains no quote.
    /// </summary>
    [GeneratedRegex("^SET locale \"([^\"]+)\"$", RegexOptions.IgnoreCase)]
    private static partial Regex LocaleFromConfigRegex();

    /// <summary>
    /// Captures the first folder under a leading "Data/", which ParseManifestFileForLocale treats
    /// as the file's locale. Files directly in Data/ do not match.
    /// </summary>
    [GeneratedRegex(@"^Data/([^/]+)/", RegexOptions.IgnoreCase)]
    private static partial Regex ManifestFileLocaleDataRegex();

    private static readonly string[] _clientNames = [CLIENT64_NAME, CLIENT_NAME, VANILLA_CLIENT_NAME];

    /// <summary>
    /// Hashes the whole file with MD5 and compares the lowercase hex with the expected value,
    /// ignoring case. Throws if the file cannot be opened.
    /// </summary>
    internal static async Task<bool> VerifyFileMd5Async(string filePath, string expectedMd5)
    {
        using var md5 = MD5.Create();
        await using var stream = File.OpenRead(filePath);

        string localHash = BitConverter
            .ToString(md5.ComputeHash(stream))
            .Replace("-", "")
            .ToLowerInvariant();

        return localHash.Equals(expectedMd5, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Carries the CDN base and manifest name found by DownloadPatchContent; either can be null
    /// when not found.
    /// </summary>
    public record PatchContentDto(string CdnBase, string ManifestName);

    /// <summary>
    /// One manifest entry. HandleExistingFilesAndUpdateRecords fills in AlreadyDownloadedBytes
    /// before any download.
    /// </summary>
    private record ManifestFileRecord(string Name, long SizeInBytes)
    {
        /// <summary>
        /// Gets or sets the number of bytes already downloaded for this record.
        /// </summary>
        public long AlreadyDownloadedBytes { get; set; }

        /// <summary>
        /// Gets a value indicating whether the full file has been downloaded.
        /// </summary>
        public bool IsFullyDownloaded => AlreadyDownloadedBytes >= SizeInBytes;
    }

    /// <summary>
    /// TotalSizeInBytes sums only the records kept for the locale.
    /// </summary>
    private record ManifestFile(long TotalSizeInBytes, List<ManifestFileRecord> Records);
}
