/*
 * Gives each test a fresh environment: a LauncherServers process serving a temporary folder over
 * loopback HTTP, a temporary game folder made current, and a service provider over the shipped
 * settings. The constructor starts the process on port 0 and reads the real address from its
 * console output; Services then points every setting that begins with the shipped address at that
 * address instead. Dispose restores the previous current directory, stops the process and deletes
 * both folders, so tests hold the context in a using declaration.
 */
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Dalnerex.Helpers;
using Dalnerex.Library;
using Dalnerex.Library.Downloader;
using Dalnerex.Settings;

// GameUpdater resolves the game's files against the process's current directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dalnerex.Tests;

/// <summary>
/// Starts the stand-in (stubs/LauncherServers) on a free loopback port over a folder the test
/// writes, makes a second folder the current (game) directory, and joins the launcher's services
/// the way App does, their settings bound from the shipped appsettings.json.
/// </summary>
public sealed class LauncherTestContext : IDisposable
{
    /// <summary>
    /// Prefix of the shipped addresses that Services moves to the running server.
    /// </summary>
    private const string ShippedAddress = "http://127.0.0.1:5180";
    private readonly Process _server;
    /// <summary>
    /// Read when the field is initialised, before the constructor changes the current directory, so
    /// Dispose can put it back.
    /// </summary>
    private readonly string _previousDirectory = Environment.CurrentDirectory;

    public string ServerRoot { get; } = Directory.CreateTempSubdirectory("standin").FullName;
    public string GameDirectory { get; } = Directory.CreateTempSubdirectory("game").FullName;
    public string BaseUrl { get; }

    public LauncherTestContext()
    {
        // DOTNET_HOST_PATH is used when set, otherwise dotnet is looked up on PATH; port 0 makes
        // the server bind to a free port chosen at startup.
        var startInfo = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "LauncherServers.dll"), ServerRoot, "http://127.0.0.1:0" },
        };
        var listening = new TaskCompletionSource<string>();
        _server = new Process { StartInfo = startInfo };
        _server.OutputDataReceived += (_, e) =>
        {
            // ASP.NET Core logs "Now listening on: {address}" at startup, and the text after it is
            // the bound address with its real port. e.Data is null when the stream ends, which
            // gives -1; TrySetResult keeps only the first address logged.
            var at = e.Data?.IndexOf("Now listening on: ") ?? -1;
            if (at >= 0)
                listening.TrySetResult(e.Data![(at + "Now listening on: ".Length)..].Trim());
        };
        _server.Start();
        // OutputDataReceived fires only once BeginOutputReadLine has been called after Start.
        _server.BeginOutputReadLine();
        // Blocks for up to 30 seconds; a server that never logs its address fails the test here.
        if (!listening.Task.Wait(TimeSpan.FromSeconds(30)))
            throw new TimeoutException("The stand-in did not start.");
        BaseUrl = listening.Task.Result;
        // Set last, so a failed start leaves the current directory unchanged.
        Environment.CurrentDirectory = GameDirectory;
    }

    public string Url(string path) => $"{BaseUrl}/{path}";

    public void Serve(string path, byte[] content) => Write(ServerRoot, path, content);

    public void Serve(string path, string content) => Write(ServerRoot, path, System.Text.Encoding.UTF8.GetBytes(content));

    /// <summary>
    /// Creates any missing parent folders, so nested paths can be written in one call; an existing
    /// file is overwritten.
    /// </summary>
    public static void Write(string root, string path, byte[] content)
    {
        var fullPath = Path.Combine(root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        File.WriteAllBytes(fullPath, content);
    }

    public string GameFile(string path) => Path.Combine(GameDirectory, path);

    /// <summary>
    /// The launcher's services over the shipped appsettings.json, whose addresses are moved to the
    /// stand-in; <paramref name="overrides"/> come after it, as environment variables do in App.
    /// </summary>
    public ServiceProvider Services(Dictionary<string, string?>? overrides = null)
    {
        var shipped = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: false)
            .Build();
        var addresses = shipped.AsEnumerable()
            .Where(kv => kv.Value?.StartsWith(ShippedAddress) == true)
            .ToDictionary(kv => kv.Key, kv => (string?)(BaseUrl + kv.Value![ShippedAddress.Length..]));
        // Later sources win: the moved addresses override the shipped file, and the test's
        // overrides override both.
        var configuration = new ConfigurationBuilder()
            .AddConfiguration(shipped)
            .AddInMemoryCollection(addresses)
            .AddInMemoryCollection(overrides ?? [])
            .Build();

        var services = new ServiceCollection();
        services.Configure<DownloadSettings>(configuration.GetSection("AppSettings:DownloadSettings"));
        services.AddTransient<IDownloaderService, DownloaderService>();
        services.AddTransient<IGameUpdater, GameUpdater>();
        services.AddSingleton<IRssFeedService, RssFeedService>();
        // The two named clients differ only in whether they follow redirects; both send the
        // launcher's user agent.
        services.AddHttpClient(HttpClientHelper.TwinClient, client => client.DefaultRequestHeaders.UserAgent.ParseAdd(HttpClientHelper.UserAgent))
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false });
        services.AddHttpClient(HttpClientHelper.TwinClientAutoRedirect, client => client.DefaultRequestHeaders.UserAgent.ParseAdd(HttpClientHelper.UserAgent))
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = true });
        return services.BuildServiceProvider();
    }

    public IGameUpdater GameUpdater(Dictionary<string, string?>? overrides = null) =>
        Services(overrides).GetRequiredService<IGameUpdater>();

    /// <summary>
    /// Writes a managed assembly whose file version FileVersionInfo reads as the client's version.
    /// </summary>
    public static void WriteClient(string path, string fileVersion)
    {
        // PersistedAssemblyBuilder can save the assembly to a stream, and the AssemblyFileVersion
        // attribute carries the version that FileVersionInfo reads.
        var assembly = new PersistedAssemblyBuilder(new AssemblyName(Path.GetFileNameWithoutExtension(path)), typeof(object).Assembly);
        assembly.SetCustomAttribute(new CustomAttributeBuilder(
            typeof(AssemblyFileVersionAttribute).GetConstructor([typeof(string)])!, [fileVersion]));
        assembly.DefineDynamicModule("Client");
        // GetFullPath comes first, so a path relative to the current directory still yields a
        // folder to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var file = File.Create(path);
        assembly.Save(file);
    }

    public void Dispose()
    {
        // Restored first, so GameDirectory is no longer the current directory when it is deleted
        // below.
        Environment.CurrentDirectory = _previousDirectory;
        // entireProcessTree also ends any processes the server started.
        _server.Kill(entireProcessTree: true);
        _server.WaitForExit();
        _server.Dispose();
        Directory.Delete(ServerRoot, true);
        Directory.Delete(GameDirectory, true);
    }
}
