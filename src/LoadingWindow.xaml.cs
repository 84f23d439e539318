using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Extensions.Options;
using Dalnerex.Library;
using Dalnerex.Settings;

namespace Dalnerex;

public partial class LoadingWindow : Window
{
    private static readonly Properties.Settings _userSettings = Properties.Settings.Default;
    private readonly Launcher _launcher;
    private readonly ILauncherUpdater _launcherUpdater;
    private readonly IRssFeedService _rssFeedService;
    private readonly DownloadSettings _downloadSettings;

    public LoadingWindow(
        Launcher launcher,
        ILauncherUpdater launcherUpdater,
        IRssFeedService rssFeedService,
        IOptions<DownloadSettings> downloadSettings)
    {
        _launcher = launcher;
        _launcherUpdater = launcherUpdater;
        _rssFeedService = rssFeedService;
        _downloadSettings = downloadSettings.Value;

        InitializeComponent();

        // Set window title from assembly attributes or use default
        var product = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyProductAttribute>()?.Product;
        if (!string.IsNullOrEmpty(product))
        {
            Title = product.Replace(" Launcher", ""); // Remove 'Launcher' suffix if present to compress the window title further
        }
    }

    /// <summary>
    /// Async void event handler, so any failure during initialization is caught here. It shows a
    /// message and shuts down the app rather than reaching the dispatcher unhandled.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        LoadingBar.Value = 0;
        // The 0 to 1 range matches the clamped values UpdateProgressBar sets.
        LoadingBar.Maximum = 1;

        try
        {
            await InitializeApplicationAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Failed to initialize application: {ex.Message}",
                "Initialization Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Application.Current.Shutdown();
        }
    }

    private async Task InitializeApplicationAsync()
    {
        // Created on the UI thread, so reports are posted back to it. Each report runs
        // UpdateProgressAsync without being awaited, so its 200 ms pause never slows the reporting
        // operation.
        var progress = new Progress<double>(async value =>
            await UpdateProgressAsync(value));

        // Step 1: Settings Check
        await UpdateProgressAsync(0, "Initializing settings...");
        // Upgrade pulls values from the previous version's settings. Clearing the flag and saving
        // makes this run once per version rather than on every start.
        if (_userSettings.ShouldUpgradeSettings)
        {
            _userSettings.Upgrade();
            _userSettings.ShouldUpgradeSettings = false;
            _userSettings.Save();
        }
        await UpdateProgressAsync(1);

        // Step 2: Check for launcher updates
        await UpdateProgressAsync(0, "Checking for launcher updates...");
        bool updatesAvailable = await _launcherUpdater.CheckForUpdatesAsync(default, progress);
        await UpdateProgressAsync(1);

        if (updatesAvailable)
        {
            // If updates are available, perform the update and exit
            await UpdateProgressAsync(0, "Downloading launcher updates...");
            await _launcherUpdater.PerformUpdateAsync(default, progress);
            // The launcher will be updated and restarted by PerformUpdateAsync if successful. A
            // failed update has shown its error there, and the launcher exits as well.
            Application.Current.Shutdown();
            return;
        }

        // Step 3: News data check
        await UpdateProgressAsync(0, "Loading news data...");
        // A news feed failure does not stop startup; the main window still opens.
        try
        {
            await _rssFeedService.DownloadRssItemsByExpansion(
                _downloadSettings.RSSFeedsByExpansionJsonUrl,
                progress);
        }
        catch (Exception downloadEx)
        {
            // Log the error but don't show a message box since we're in the loading window
            Debug.WriteLine($"Failed to load RSS feed: {downloadEx.Message}");
        }

        // Step 4: Completion
        await UpdateProgressAsync(1, "Startup complete!");

        // Transition to main window
        Application.Current.MainWindow = _launcher;
        // The launcher is made MainWindow and shown before Close. Closing this window then does
        // not end the app under either OnLastWindowClose or OnMainWindowClose.
        _launcher.Show();
        Close();
    }

    /// <summary>
    /// Each call waits 200 ms. The usual path of six calls adds about 1.2 s to startup.
    /// </summary>
    private async Task UpdateProgressAsync(double progress, string? message = null)
    {
        UpdateProgressBar(progress);

        if (!string.IsNullOrEmpty(message))
        {
            LoadingText.Text = message;
        }

        // Add a pause after each Set, to let the user see the animation
        await Task.Delay(200);
    }

    private void UpdateProgressBar(double progress)
    {
        // Clamp the progress to 0 to 1
        var targetProgress = Math.Max(0, Math.Min(1, progress));

        // If going backwards (negative loading), don't animate
        if (progress <= LoadingBar.Value)
        {
            // Clearing the animation first is needed. Otherwise a running animation keeps
            // overriding the local Value set next.
            LoadingBar.BeginAnimation(ProgressBar.ValueProperty, null);
            LoadingBar.Value = targetProgress;
            return;
        }

        // Check whether to animate based on the percent change since it's moved forward
        if (Math.Abs(LoadingBar.Value - targetProgress) > 0.001)
        {
            var animation = new DoubleAnimation(targetProgress, TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            LoadingBar.BeginAnimation(ProgressBar.ValueProperty, animation);
        }
    }
}
