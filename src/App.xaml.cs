/*
 * Builds a generic host when the app is constructed, reading only a required appsettings.json plus
 * environment variables, and registering the loading window, launcher, downloader and updater
 * services, an RSS feed service and two named HTTP clients. A static constructor hooks assembly
 * resolution so that DLLs the runtime cannot find are looked up in a libs subfolder and then in
 * the base folder. On startup the host is started before the loading window is resolved and shown.
 * On exit the host is stopped and disposed synchronously.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Dalnerex.Library;
using Dalnerex.Library.Downloader;
using Dalnerex.Settings;

namespace Dalnerex
{
    public sealed partial class App : Application
    {
        public App()
        {
            AppHost = Host.CreateDefaultBuilder()
                .ConfigureAppConfiguration((context, configuration) =>
                {
                    // Clearing the sources drops everything CreateDefaultBuilder added, such as
                    // command-line arguments and environment-specific json files, so only the two
                    // sources below apply, and environment variables, added last, override json
                    // values.
                    configuration.Sources.Clear();

                    configuration
                        .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                        .AddEnvironmentVariables();
                })
                .ConfigureServices((hostContext, services) =>
                {
                    RegisterConfigurationSections(hostContext.Configuration, services);

                    var appSettings = hostContext.Configuration
                                                 .GetSection("AppSettings")
                                                 .Get<AppSettings>();

                    // Singletons live as long as the host, so each resolution returns the same
                    // LoadingWindow or Launcher, while transient services get a new instance every
                    // time.
                    services.AddSingleton<LoadingWindow>();

                    services.AddSingleton<Launcher>();
                    services.AddTransient<IDownloaderService, DownloaderService>();
                    services.AddTransient<IGameUpdater, GameUpdater>();
                    services.AddTransient<ILauncherUpdater, LauncherUpdater>();

                    services.AddSingleton<IRssFeedService, RssFeedService>();

                    // Named clients are fetched by name through IHttpClientFactory; this one does
                    // not follow redirects, so the caller receives the 3xx response itself.
                    services.AddHttpClient("TwinClient", client =>
                    {
                        client.Timeout = TimeSpan.FromSeconds(30);
                        client.DefaultRequestHeaders.UserAgent.ParseAdd("ElviVo Launcher");
                    }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
                    {
                        AllowAutoRedirect = false
                    });

                    // Same timeout and user agent as above, but the handler follows redirects
                    // itself.
                    services.AddHttpClient("TwinClientAutoRedirect", client =>
                    {
                        client.Timeout = TimeSpan.FromSeconds(30);
                        client.DefaultRequestHeaders.UserAgent.ParseAdd("ElviVo Launcher");
                    }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
                    {
                        AllowAutoRedirect = true
                    });
                })
                .Build();
        }

        public readonly IHost AppHost;

        public static new App Current => (App)Application.Current;

        public IServiceProvider Services => AppHost.Services;

        // Handler for loading DLL
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Assembly? CurrentDomain_AssemblyResolve(object? sender, ResolveEventArgs args)
        {
            try
            {
                AssemblyName requestedAssemblyName = new AssemblyName(args.Name);
                string? assemblyName = requestedAssemblyName.Name;
                if (string.IsNullOrEmpty(assemblyName))
                    return null;

                string baseDirectory = AppContext.BaseDirectory;

                // Search for "libs" directory
                string libsDllPath = System.IO.Path.Combine(baseDirectory, "libs", assemblyName + ".dll");
                // The libs folder is checked first, so a copy there wins over one in the base
                // directory.
                if (File.Exists(libsDllPath))
                    return Assembly.LoadFrom(libsDllPath);

                // Search in "app" directory
                string appDllPath = System.IO.Path.Combine(baseDirectory, assemblyName + ".dll");
                if (File.Exists(appDllPath))
                    return Assembly.LoadFrom(appDllPath);
            }
            catch (Exception)
            {
            }

            // Returning null, also after an exception swallowed above, leaves the runtime to
            // report its usual load failure.
            return null;
        }

        static App()
        {
            // Subscribing in the static constructor registers the handler once, before any
            // instance code needs other assemblies.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
        }

        protected override async void OnStartup(StartupEventArgs e)
        {
            await AppHost.StartAsync();
            LoadingWindow loadingWindow = AppHost.Services.GetRequiredService<LoadingWindow>();
            loadingWindow.Show();

            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Waited for here: the dispatcher is stopping, so a continuation posted to it would
            // never run.
            AppHost.StopAsync().GetAwaiter().GetResult();
            // Disposing after stopping releases the container and any disposable services it
            // created.
            AppHost.Dispose();

            base.OnExit(e);
        }

        private static void RegisterConfigurationSections(IConfiguration configuration, IServiceCollection services)
        {
            // Binds the whole AppSettings section, so IOptions<AppSettings> can be injected.
            services.Configure<AppSettings>(configuration.GetSection(nameof(AppSettings)));

            // For each of the AppSettings properties, register them as their own configuration sections so they can be injected individually.
            var appSettingsProperties = typeof(AppSettings).GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (var property in appSettingsProperties)
            {
                // Get the name that they would exist under in configuration.
                string sectionName = $"{nameof(AppSettings)}:{property.Name}";
                // Selects the two-parameter Configure overload, which takes IServiceCollection and
                // IConfiguration and is generic in the options type.
                var getMethod = typeof(OptionsConfigurationServiceCollectionExtensions)
                    .GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .FirstOrDefault(m => m.Name == nameof(OptionsConfigurationServiceCollectionExtensions.Configure) && m.GetParameters().Length == 2);

                // Uh, this shouldn't ever happen.
                if (getMethod is null)
                {
                    continue;
                }

                // For a property Paths of type PathSettings, this closes Configure over
                // PathSettings and binds it to "AppSettings:Paths"; Invoke gets null as its target
                // because the method is static.
                getMethod
                    .MakeGenericMethod(property.PropertyType)
                    .Invoke(null, [services, configuration.GetSection(sectionName)]);
            }
        }
    }
}
