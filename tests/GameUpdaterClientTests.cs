/*
 * Tests the GameUpdater parts that work on an installed client: the version check of Wow.exe and
 * Wow-64.exe, the repair that compares local files with a served filelist.json by MD5, the
 * rewriting of Config.wtf and realmlist.wtf, the locale lookup, cache deletion and the choice of
 * executable. Each test builds a LauncherTestContext, which runs a local HTTP server over one
 * temporary folder and makes a second temporary folder the current game directory. Each test
 * writes its files into those folders before it asks the context for a GameUpdater, and each
 * starts from an empty game folder.
 */
using System.Security.Cryptography;
using System.Text;
using Dalnerex.DTOs;
using Dalnerex.Enums;

namespace Dalnerex.Tests;

/// <summary>
/// The client check, the repair, the config and realmlist, and what PlayButton_Click uses.
/// </summary>
public class GameUpdaterClientTests
{
    [Fact]
    public void TheClientCheckFindsTheExpansionsVersionAndThrowsForAnother()
    {
        using var context = new LauncherTestContext();
        var updater = context.GameUpdater();

        // With no client file written yet, the check answers false rather than throwing.
        Assert.False(updater.ExistsCorrectWowClient(Expansion.Cata));

        LauncherTestContext.WriteClient(context.GameFile("Wow.exe"), "4.3.4.15595");
        Assert.True(updater.ExistsCorrectWowClient(Expansion.Cata));
        // A client that exists but carries another expansion's version throws, and the message
        // names both the version found and the one expected.
        var exception = Assert.Throws<Exception>(() => updater.ExistsCorrectWowClient(Expansion.Mop));
        Assert.Contains("Detected WoW version 4.3.4, but expected 5.4.8", exception.Message);

        // The 64-bit client is the one checked when both are there.
        LauncherTestContext.WriteClient(context.GameFile("Wow-64.exe"), "5.4.8.18414");
        Assert.True(updater.ExistsCorrectWowClient(Expansion.Mop));
    }

    [Fact]
    public async Task TheRepairFetchesMissingAndChangedFilesAndKeepsTheUsersWtf()
    {
        using var context = new LauncherTestContext();
        string[] serverFiles = ["Data/new.MPQ", "same.dll", "changed.dll", "WTF/Config.wtf", "WTF/Missing.wtf", "jsonGen.ps1"];
        // Each entry's MD5 is taken over the served text "server {name}", so a local file matches
        // only if it holds exactly that text.
        var entries = serverFiles.Select(name => $$"""{ "fileName": "{{name}}", "md5": "{{Md5("server " + name)}}" }""");
        context.Serve("client/cata/filelist.json", $"[{string.Join(",", entries)}]");
        foreach (var name in serverFiles)
            context.Serve("client/cata/" + name, "server " + name);
        // same.dll matches its entry and changed.dll does not; Config.wtf exists locally with
        // content that differs from the server's.
        LauncherTestContext.Write(context.GameDirectory, "same.dll", Encoding.UTF8.GetBytes("server same.dll"));
        LauncherTestContext.Write(context.GameDirectory, "changed.dll", Encoding.UTF8.GetBytes("old changed.dll"));
        LauncherTestContext.Write(context.GameDirectory, "WTF/Config.wtf", Encoding.UTF8.GetBytes("SET locale \"frFR\""));
        var updater = context.GameUpdater();

        var filesToUpdate = await updater.GetClientFilesToUpdateAsync(Expansion.Cata, CancellationToken.None);
        // Expected list, traced: new.MPQ and Missing.wtf are absent locally and changed.dll
        // differs, while same.dll matches; Config.wtf differs but is kept as the user's, and
        // jsonGen.ps1 is left out as well. The order follows filelist.json.
        Assert.Equal(["Data/new.MPQ", "changed.dll", "WTF/Missing.wtf"], filesToUpdate.Select(entry => entry.FileName));

        await updater.UpdateClientFilesAsync(Expansion.Cata, filesToUpdate, CancellationToken.None);
        foreach (var name in filesToUpdate.Select(entry => entry.FileName))
            Assert.Equal("server " + name, File.ReadAllText(context.GameFile(name)));
        // The user's Config.wtf still holds its frFR line after the repair.
        Assert.Equal("SET locale \"frFR\"", File.ReadAllText(context.GameFile("WTF/Config.wtf")));
        // A second check after the repair finds nothing; Vanilla, for which no filelist.json is
        // served here, also yields an empty list.
        Assert.Empty(await updater.GetClientFilesToUpdateAsync(Expansion.Cata, CancellationToken.None));
        Assert.Empty(await updater.GetClientFilesToUpdateAsync(Expansion.Vanilla, CancellationToken.None));
    }

    [Fact]
    public async Task TheRepairRefusesANameOutsideTheGameFolder()
    {
        using var context = new LauncherTestContext();
        // A sibling folder whose name starts with the game folder's name is outside it too.
        var outside = $"../{Path.GetFileName(context.GameDirectory)}2/outside.txt";
        var updater = context.GameUpdater();

        await Assert.ThrowsAsync<IOException>(() => updater.UpdateClientFilesAsync(Expansion.Cata,
            [new FileListEntry { FileName = outside, Md5 = Md5("outside") }], CancellationToken.None));
        // The sibling folder not existing shows the refusal came before any directory was created.
        Assert.False(Directory.Exists(Path.GetDirectoryName(context.GameFile(outside))));
    }

    [Fact]
    public async Task ConfigAndRealmlistFilesGetTheLocaleAndAnOfferedRealmlist()
    {
        using var context = new LauncherTestContext();
        // The root Config.wtf has a lowercase "set locale" line and two realmlist lines;
        // Other/WTF/Config.wtf has neither line, so its expected output shows lines appended when
        // absent.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(context.GameFile("WTF")).FullName, "Config.wtf"),
            "SET gxResolution \"800x600\"\nset locale \"enUS\"\nSET realmlist \"old\"\nSET realmlist \"duplicate\"\n");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(context.GameFile("Other/WTF")).FullName, "Config.wtf"), "SET gxWindow \"1\"\n");
        var realmlistFile = Path.Combine(Directory.CreateDirectory(context.GameFile("Data/enUS")).FullName, "realmlist.wtf");
        File.WriteAllText(realmlistFile, "set realmlist old\n");
        var updater = context.GameUpdater();

        // "not offered" is not among the listed realmlists, so the first listed one, first.test,
        // is written; deDE is the locale given.
        await updater.SetupConfigAndRealmlist(Expansion.Cata, "not offered", ["first.test", "second.test"], "deDE");

        // Only the first realmlist line is replaced and the duplicate is kept as it was; the
        // locale line is written back with uppercase SET and the new value.
        Assert.Equal(["SET gxResolution \"800x600\"", "SET locale \"deDE\"", "SET realmlist \"first.test\"", "SET realmlist \"duplicate\""],
            File.ReadAllLines(context.GameFile("WTF/Config.wtf")));
        // A config with no locale or realmlist line gets both appended after its existing lines.
        Assert.Equal(["SET gxWindow \"1\"", "SET locale \"deDE\"", "SET realmlist \"first.test\""],
            File.ReadAllLines(context.GameFile("Other/WTF/Config.wtf")));
        // realmlist.wtf under Data/enUS is rewritten whole rather than edited line by line; here
        // it also gains a patchlist localhost line.
        Assert.Equal(["set realmlist first.test", "set patchlist localhost"], File.ReadAllLines(realmlistFile));

        // Without a locale the locale lines stay; realmlist.wtf has no patchlist line but for Cata.
        await updater.SetupConfigAndRealmlist(Expansion.Mop, "second.test", ["first.test", "second.test"]);

        // second.test is in the list, so it is written as offered, and the deDE written by the
        // first call stays.
        Assert.Equal(["SET gxWindow \"1\"", "SET locale \"deDE\"", "SET realmlist \"second.test\""],
            File.ReadAllLines(context.GameFile("Other/WTF/Config.wtf")));
        Assert.Equal(["set realmlist second.test"], File.ReadAllLines(realmlistFile));
    }

    [Fact]
    public void TheLocaleIsTheConfigsLastLocaleLineOrEnUs()
    {
        using var context = new LauncherTestContext();
        var updater = context.GameUpdater();
        // With no Config.wtf at all, the locale falls back to enUS.
        Assert.Equal("enUS", updater.GetLocaleFromConfig());

        var config = Path.Combine(Directory.CreateDirectory(context.GameFile("WTF")).FullName, "Config.wtf");
        File.WriteAllText(config, "SET realmlist \"first.test\"\n");
        Assert.Equal("enUS", updater.GetLocaleFromConfig());

        // Three locale lines in mixed case and spacing; the last one, written as "set LOCALE",
        // wins, so the key is matched without regard to case.
        File.WriteAllText(config, "SET locale \"deDE\"\nSET locale  \"esES\"\nset LOCALE \"frFR\"\nSET realmlist \"first.test\"\n");
        Assert.Equal("frFR", updater.GetLocaleFromConfig());
    }

    [Fact]
    public void PlayClearsTheCacheAndFindsTheClientExecutable()
    {
        using var context = new LauncherTestContext();
        LauncherTestContext.Write(context.GameDirectory, "Cache/WDB/enUS/creaturecache.wdb", [1, 2, 3]);
        var updater = context.GameUpdater();

        // Before any client file exists, no executable is found.
        Assert.False(updater.TryGetClientExecutable(out _));

        updater.DeleteCache();
        Assert.False(Directory.Exists(context.GameFile("Cache")));
        // A second DeleteCache, with Cache already gone, must not throw.
        updater.DeleteCache();

        LauncherTestContext.WriteClient(context.GameFile("Wow.exe"), "4.3.4.15595");
        Assert.True(updater.TryGetClientExecutable(out var executable));
        Assert.Equal("Wow.exe", executable);

        LauncherTestContext.WriteClient(context.GameFile("Wow-64.exe"), "4.3.4.15595");
        Assert.True(updater.TryGetClientExecutable(out executable));
        // With both files present, the 64-bit executable is chosen only on a 64-bit operating
        // system.
        Assert.Equal(Environment.Is64BitOperatingSystem ? "Wow-64.exe" : "Wow.exe", executable);
    }

    /// <summary>
    /// Uppercase hex MD5 of the UTF-8 text, the form the repair test writes into filelist.json
    /// entries.
    /// </summary>
    private static string Md5(string content) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(content)));
}
