/*
 * Tests GameUpdater's downloads against a local HTTP server: record downloads driven by a manifest
 * for Cata and Mop, and the zipped client for Vanilla. Record data is seeded random bytes, so each
 * downloaded file can be compared byte for byte. The tests cover which files a locale fetches and
 * how partial files are resumed. They also cover skipping records the server lacks, refusal when a
 * .lock file is present, cancellation, choosing the CDN through the Mop patch addresses, and the
 * totals reported by ProgressChangedEvent.
 */
using System.IO.Compression;
using System.Text;
using Dalnerex.Enums;

namespace Dalnerex.Tests;

/// <summary>
/// The client downloads: CDN manifest records for Cata and Mop, the zipped client for Vanilla.
/// </summary>
public class GameUpdaterDownloadTests
{
    /// <summary>
    /// Fixed seeds give the same bytes on every run, and the lengths match the size= lines of
    /// CataManifest (300, 1000 and 50).
    /// </summary>
    private static readonly byte[] LocaleData = Bytes(300, 1);
    private static readonly byte[] ArtData = Bytes(1000, 2);
    private static readonly byte[] InterfaceData = Bytes(50, 3);

    /// <summary>
    /// serverpath lines name locale groups; each file= line is followed by tab-indented size and,
    /// for locale-only files, a path naming its group. By the expectations below, files under
    /// Data/{locale}/ also belong only to that locale.
    /// </summary>
    private const string CataManifest = """
        serverpath=locale_enUS
        serverpath=locale_deDE
        file=Data/enUS/locale-enUS.MPQ
        	size=300
        file=Data/deDE/locale-deDE.MPQ
        	size=200
        file=Data/art.MPQ
        	size=1000
        file=Interface/enUS.txt
        	size=50
        	path=locale_enUS
        file=Interface/deDE.txt
        	size=60
        	path=locale_deDE
        """;

    [Fact]
    public async Task CataRecordsOfTheLocaleAreDownloadedResumingAPartialFile()
    {
        using var context = new LauncherTestContext();
        ServeRecords(context, "cdn/cata/");
        context.Serve("cdn/cata/wow-cata.mfil", CataManifest);
        LauncherTestContext.WriteClient(context.GameFile("Wow.exe"), "4.3.4.15595");
        LauncherTestContext.Write(context.GameDirectory, "Data/art.MPQ", ArtData[..400]);
        var updater = context.GameUpdater();
        var reports = new List<(long Downloaded, long Total)>();
        updater.ProgressChangedEvent += (_, downloaded, total, _, _) => reports.Add((downloaded, total));

        // The serverpath locales come back in alphabetical order, not in manifest order.
        Assert.Equal(["deDE", "enUS"], await updater.GetLocales(Expansion.Cata, CancellationToken.None));
        Assert.False(await updater.IsGameFullyDownloaded(Expansion.Cata, CancellationToken.None));
        // Trace of (400, 1350): the total is 300 + 1000 + 50 for the enUS records, and the
        // downloaded count is the 400 bytes of art.MPQ already on disk.
        Assert.Equal((400, 1350), reports[^1]);

        // art.MPQ already holds its first 400 bytes; the byte-for-byte check below shows those
        // were kept and the rest added.
        await updater.DownloadCDNRecords(Expansion.Cata, "enUS", CancellationToken.None);

        Assert.Equal(LocaleData, File.ReadAllBytes(context.GameFile("Data/enUS/locale-enUS.MPQ")));
        Assert.Equal(ArtData, File.ReadAllBytes(context.GameFile("Data/art.MPQ")));
        Assert.Equal(InterfaceData, File.ReadAllBytes(context.GameFile("Interface/enUS.txt")));
        // Records of the other locale, whether marked by folder or by path, are not fetched.
        Assert.False(Directory.Exists(context.GameFile("Data/deDE")));
        Assert.False(File.Exists(context.GameFile("Interface/deDE.txt")));
        Assert.True(await updater.IsGameFullyDownloaded(Expansion.Cata, CancellationToken.None));
        Assert.Equal((1350, 1350), reports[^1]);
    }

    [Fact]
    public async Task ARecordTheCdnLacksIsSkippedAndALockedOneRefused()
    {
        using var context = new LauncherTestContext();
        ServeRecords(context, "cdn/cata/");
        // Gone/gone.MPQ has no file on the server, while art.MPQ exists there.
        context.Serve("cdn/cata/wow-cata.mfil", "file=Gone/gone.MPQ\n\tsize=10\nfile=Data/art.MPQ\n\tsize=1000\n");
        // An empty art.MPQ.lock beside the target makes the download refuse that record with an
        // exception naming the lock file.
        LauncherTestContext.Write(context.GameDirectory, "Data/art.MPQ.lock", []);
        var updater = context.GameUpdater();

        var refused = await Assert.ThrowsAsync<Exception>(() => updater.DownloadCDNRecords(Expansion.Cata, "enUS", CancellationToken.None));
        Assert.Contains("art.MPQ.lock", refused.Message);
        // Nothing is written for art.MPQ while the lock exists.
        Assert.False(File.Exists(context.GameFile("Data/art.MPQ")));

        File.Delete(context.GameFile("Data/art.MPQ.lock"));
        await updater.DownloadCDNRecords(Expansion.Cata, "enUS", CancellationToken.None);

        // The missing record is skipped without creating its folder and without stopping the
        // download of art.MPQ.
        Assert.False(Directory.Exists(context.GameFile("Gone")));
        Assert.Equal(ArtData, File.ReadAllBytes(context.GameFile("Data/art.MPQ")));
    }

    [Fact]
    public async Task ACancelledDownloadEndsWithOperationCanceledException()
    {
        using var context = new LauncherTestContext();
        ServeRecords(context, "cdn/cata/");
        context.Serve("cdn/cata/wow-cata.mfil", CataManifest);
        var updater = context.GameUpdater();

        // An already cancelled token stops the download before any record file is created;
        // ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            updater.DownloadCDNRecords(Expansion.Cata, "enUS", new CancellationToken(canceled: true)));
        Assert.False(File.Exists(context.GameFile("Data/art.MPQ")));
    }

    [Fact]
    public async Task MopRecordsComeFromTheCdnThatThePatchServiceNames()
    {
        using var context = new LauncherTestContext();
        // The records live only under patched/, which only the patch service's answer leads to.
        ServeRecords(context, "patched/");
        // The server splits this name into channel live and config id 4a5b for its patch answer.
        context.Serve("patched/wow-live-4a5b.mfil", "file=Data/art.MPQ\n\tsize=1000\n");
        // Only the patched/ url has files, so a passing download shows that the twinwind entry was
        // used and not the first server listed.
        context.Serve("patched/config.xml", $"""<config><server id="other" url="{context.Url("cdn/mop/")}" /><server id="twinwind" url="{context.Url("patched/")}" /></config>""");
        LauncherTestContext.WriteClient(context.GameFile("Wow.exe"), "5.4.8.18414");
        // The first patch address answers 404 and is passed over for the next.
        var updater = context.GameUpdater(new()
        {
            ["AppSettings:DownloadSettings:MopPatchUrls:0"] = context.Url("missing-patch"),
            ["AppSettings:DownloadSettings:MopPatchUrls:1"] = context.Url("patch"),
        });

        // This manifest has no serverpath lines, and enUS alone is returned.
        Assert.Equal(["enUS"], await updater.GetLocales(Expansion.Mop, CancellationToken.None));
        await updater.DownloadCDNRecords(Expansion.Mop, "enUS", CancellationToken.None);

        Assert.Equal(ArtData, File.ReadAllBytes(context.GameFile("Data/art.MPQ")));
        Assert.True(await updater.IsGameFullyDownloaded(Expansion.Mop, CancellationToken.None));
    }

    [Fact]
    public async Task MopKeepsTheConfiguredCdnWhenThePatchServiceHasNoRecord()
    {
        using var context = new LauncherTestContext();
        ServeRecords(context, "cdn/mop/");
        context.Serve("cdn/mop/wow-mop.mfil", "file=Data/art.MPQ\n\tsize=1000\n");
        // The server answers the patch POST with an empty patch element when no file matches
        // wow-*-*.mfil, and wow-mop.mfil does not, so the download must come from the configured
        // cdn/mop/.
        var updater = context.GameUpdater();

        await updater.DownloadCDNRecords(Expansion.Mop, "enUS", CancellationToken.None);

        Assert.Equal(ArtData, File.ReadAllBytes(context.GameFile("Data/art.MPQ")));
    }

    [Fact]
    public async Task VanillaResumesThePartialZipAndExtractsItWithoutItsTopFolder()
    {
        using var context = new LauncherTestContext();
        // The zip is built in memory under one top folder, World of Warcraft, holding the client,
        // an explicit Data/ entry and an uncompressed data file.
        using var zipStream = new MemoryStream();
        using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create, leaveOpen: true))
        {
            // Written under ServerRoot only as the source file for the zip entry.
            var clientPath = Path.Combine(context.ServerRoot, "WoW.exe");
            LauncherTestContext.WriteClient(clientPath, "1.12.1.5875");
            archive.CreateEntryFromFile(clientPath, "World of Warcraft/WoW.exe");
            archive.CreateEntry("World of Warcraft/Data/");
            using var data = archive.CreateEntry("World of Warcraft/Data/base.MPQ", CompressionLevel.NoCompression).Open();
            data.Write(ArtData);
        }
        var zip = zipStream.ToArray();
        context.Serve("client/vanilla.zip", zip);
        // A half-length copy in the temp folder acts as an interrupted earlier download, which the
        // updater resumes and deletes after extraction.
        var tempZip = Path.Combine(Path.GetTempPath(), "ElviVo_vanilla_client.tmp");
        File.WriteAllBytes(tempZip, zip[..(zip.Length / 2)]);
        var updater = context.GameUpdater();
        var reports = new List<(long Downloaded, long Total)>();
        updater.ProgressChangedEvent += (_, downloaded, total, _, _) => reports.Add((downloaded, total));

        Assert.False(await updater.IsGameFullyDownloaded(Expansion.Vanilla, CancellationToken.None));
        // Progress counts the half zip already on disk against the full zip length.
        Assert.Equal((zip.Length / 2, zip.Length), reports[^1]);

        await updater.DownloadAndExtractZippedClient(Expansion.Vanilla, CancellationToken.None);

        Assert.Equal(ArtData, File.ReadAllBytes(context.GameFile("Data/base.MPQ")));
        // Extraction drops the top folder, so Data/base.MPQ lands directly in the game folder.
        Assert.False(Directory.Exists(context.GameFile("World of Warcraft")));
        Assert.False(File.Exists(tempZip));
        Assert.Equal((zip.Length, zip.Length), reports[^1]);
        Assert.True(await updater.IsGameFullyDownloaded(Expansion.Vanilla, CancellationToken.None));
    }

    private static void ServeRecords(LauncherTestContext context, string cdn)
    {
        context.Serve(cdn + "Data/enUS/locale-enUS.MPQ", LocaleData);
        context.Serve(cdn + "Data/deDE/locale-deDE.MPQ", Bytes(200, 4));
        context.Serve(cdn + "Data/art.MPQ", ArtData);
        context.Serve(cdn + "Interface/enUS.txt", InterfaceData);
        context.Serve(cdn + "Interface/deDE.txt", Bytes(60, 5));
    }

    /// <summary>
    /// Picks length bytes uniformly from 0 to 255 with a seeded Random, giving the same content for
    /// the same seed.
    /// </summary>
    private static byte[] Bytes(int length, int seed) => new Random(seed).GetItems<byte>(Enumerable.Range(0, 256).Select(b => (byte)b).ToArray(), length);
}
