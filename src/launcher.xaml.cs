/*
 * A WPF window that lets the user download, update and launch a game client, with every file and
 * process operation delegated to an injected IGameUpdater. CheckForUpdates is the central state
 * probe: it refreshes the news feed, then checks in turn the configured game path, a running
 * client, the client files, pending updates and full-download status, and shows one UI state to
 * match. The download and update handlers call CheckForUpdates again when they finish, and so do
 * the 30-minute timer and the exit of the last client started by Play. A single
 * CancellationTokenSource field marks a download in progress; it is cancelled by the Cancel and
 * Play buttons and suppresses timer checks. User choices (game path, expansion, cache clearing)
 * live in the shared application settings and are saved as they change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Extensions.Options;
using Dalnerex.Dialogs;
using Dalnerex.DTOs;
using Dalnerex.Enums;
using Dalnerex.Helpers;
using Dalnerex.Library;
using Dalnerex.Settings;

namespace Dalnerex
{
    /// <summary>
    /// Interaction logic for Launcher.xaml
    /// </summary>
    public partial class Launcher : Window
    {
        public bool IsUpdating = false;
        private readonly IGameUpdater _gameUpdater;
        private readonly DownloadSettings _downloadSettings;
        private readonly SocialLinksSettings _socialLinksSettings;
        private readonly ExpansionSelectionSettings _expansionSelectionSettings;
        private readonly IRssFeedService _rssFeedService;
        /// <summary>
        /// Static and shared with the rest of the process; assignments stay in memory until Save is
        /// called, which the checkbox and expansion handlers do but SetOrResetCurrentDir does not.
        /// </summary>
        private static readonly Dalnerex.Properties.Settings _userSettings = Dalnerex.Properties.Settings.Default;
        /// <summary>
        /// Non-null only while DownloadButton_Click is running, from just before
        /// DownloadingStatusUI until its finally block; the timer tick, PlayButton_Click and
        /// CancelUpdateButton_Click all test it for null.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;
        /// <summary>
        /// Realmlist choices from app settings; passed both to SettingsDialog and to
        /// SetupConfigAndRealmlist before launch and after a fresh client download.
        /// </summary>
        private readonly List<string> _realmlists;
        private DispatcherTimer? _periodicTimer;
        /// <summary>
        /// Read by the locale dialog in DownloadButton_Click for every non-Vanilla expansion, so
        /// each such expansion that can be selected needs an entry here or the indexer throws
        /// KeyNotFoundException.
        /// </summary>
        private Dictionary<Expansion, string> _expansionToDefaultLocale;

        /// <summary>
        /// Number of clients started by Play that have not exited yet. Interlocked is used because
        /// Process.Exited is raised on a thread-pool thread.
        /// </summary>
        private int _runningClientProcessesCount = 0;

        /// <summary>
        /// Result of the last CheckForUpdates query; null or empty means UpdateButton_Click has
        /// nothing to apply. It is set back to null after a successful update.
        /// </summary>
        private List<FileListEntry>? _filesToUpdate = null;

        /// <summary>
        /// Starts at construction time, so the five-minute age test in DownloadAndShowRssNews only
        /// triggers the first download when the service's item map is still null.
        /// </summary>
        private DateTime _lastRssFeedDownload = DateTime.Now;

        /// <summary>
        /// Dependencies arrive by constructor injection; the app settings sections are read once
        /// here, so later option changes are not picked up by this window.
        /// </summary>
        public Launcher(IGameUpdater gameUpdater, IOptions<AppSettings> appSettings, IRssFeedService rssFeedService)
        {
            _gameUpdater = gameUpdater;
            _downloadSettings = appSettings.Value.DownloadSettings;
            _socialLinksSettings = appSettings.Value.SocialLinksSettings;
            _expansionSelectionSettings = appSettings.Value.ExpansionSelectionSettings;
            _rssFeedService = rssFeedService;
            _realmlists = appSettings.Value.Realmlists;

            // Must run before any named control (VersionHolder, ExpansionComboBox and others) is
            // touched.
            InitializeComponent();

            // use AssemblyProduct as title, as this might change based on the app flavor that is built
            if (System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttribute<System.Reflection.AssemblyProductAttribute>() is { } assemblyProduct && !string.IsNullOrEmpty(assemblyProduct.Product))
            {
                this.Title = assemblyProduct.Product;
            }
            // The window is its own binding source, so XAML bindings resolve against this class's
            // public members.
            DataContext = this; // Set the DataContext for bidings to work
            VersionHolder.Text = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";

            // OnDownloadProgressChanged writes to WPF controls directly from this event.
            _gameUpdater.ProgressChangedEvent += OnDownloadProgressChanged;

            // set a mapping for expansion to default locale (to be used in the locale picker dialog)
            this._expansionToDefaultLocale = new Dictionary<Expansion, string>
            {
                { Expansion.Cata, this._downloadSettings.CataDefaultLocale},
                { Expansion.Mop, this._downloadSettings.MopDefaultLocale},
            };

            // The first tick fires 30 minutes after construction; the startup check comes from the
            // window load path instead.
            InitializePeriodicTimer();
        }

        private void InitializePeriodicTimer()
        {
            _periodicTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(30)
            };
            // DispatcherTimer ticks run on the UI thread, so CheckForUpdates can touch controls
            // directly. A check runs every 30 minutes while the window is open and no download
            // holds a cancellation source.
            _periodicTimer.Tick += async (sender, e) => { if (_cancellationTokenSource == null) await CheckForUpdates(); };
            _periodicTimer.Start();
        }

        /// <summary>
        /// Sets the working directory before building the UI, so relative paths used afterwards
        /// resolve under the game folder when the saved path exists.
        /// </summary>
        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            SetOrResetCurrentDir();
            InitializeUI();
        }

        /// <summary>
        /// The order matters: a missing game path stops before the updater is asked anything, and a
        /// running client stops before the file checks. Example: the client exists and no files are
        /// outdated, so ReadyToPlayUI shows Play; then IsGameFullyDownloaded returns false, so
        /// ReadyToDownloadUI also shows Download. Both buttons end up visible, because neither
        /// later state method touches PlayButton.
        /// </summary>
        public async Task CheckForUpdates()
        {
            // always show rss news
            await DownloadAndShowRssNews();

            // Check if App has been configured
            if (string.IsNullOrWhiteSpace(_userSettings.GamePath))
            {
                // Leaves only Download and Settings enabled; Check for updates is disabled until a
                // path exists.
                DefaultUI();
                return;
            }

            StatusHolder.Text = $"Checking for updates...";
            TipHolder.Text = String.Empty;
            
            try
            {
                // While the game runs, no file checks are made, and the status text tells the user
                // to check again after closing it.
                if (_gameUpdater.IsClientRunning())
                {
                    ClientIsRunningUI();
                    return;
                }

                var existsCorrectWowClient = _gameUpdater.ExistsCorrectWowClient(_userSettings.Expansion);
                if (existsCorrectWowClient )
                {
                    // Uses CancellationToken.None, so the Cancel button cannot stop this query.
                    // The list is kept in the field for UpdateButton_Click.
                    this._filesToUpdate = await this._gameUpdater.GetClientFilesToUpdateAsync(_userSettings.Expansion, CancellationToken.None);

                    // The property pattern is false for both null and an empty list, so either
                    // case continues to the full-download check.
                    if (this._filesToUpdate is { Count: > 0 })
                    {
                        // Display UI updates needed to update the client
                        UpdatesAvailableUI();

                        return;
                    }
                    // Display UI that client is fully updated and ready to play (before anything else happens below)
                    ReadyToPlayUI();
                }
                else
                {
                    // Only hides Play; the rest of the UI is set by ReadyToDownloadUI or
                    // FullyDownloadedUI below.
                    this.NotReadyToPlayUI();
                }

                // Runs after both branches above; the ready-to-play branch leaves Play visible,
                // and the status chosen here adds or hides the Download button.
                var fullyDownloaded = await _gameUpdater.IsGameFullyDownloaded(_userSettings.Expansion, CancellationToken.None);
                if (fullyDownloaded == false)
                {
                    // Display UI indicating more is needed to play game
                    ReadyToDownloadUI();

                    return;
                }

                // Display UI indicating game is ready to play
                FullyDownloadedUI();
            }
            catch (Exception ex)
            {
                // Any failure in the checks ends in ExceptionUI, which leaves Check for updates
                // enabled as the way to retry.
                ShowExceptionMessageBox(ex);
            }
        }

        #region Top Buttons

        // Minimize window
        private void ButtonMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        // Exit Application OK
        private void ButtonExit_Click(object sender, RoutedEventArgs e)
        {
            ExitDialog.Show();
        }

        // Open Home website
        private void ButtonHome_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_socialLinksSettings.HomeUrl))
            {
                // UseShellExecute lets the operating system open the URL with its default handler;
                // nothing is started when the setting is blank.
                var startInfo = new ProcessStartInfo(_socialLinksSettings.HomeUrl)
                {
                    UseShellExecute = true
                };
                // Process.Start may return null with shell execution; a using statement accepts
                // null, and otherwise disposes the process handle at once without waiting.
                using (Process.Start(startInfo))
                {
                }
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A left click anywhere on the window hides the socials popup.
            Animations.FadeOut(this.SocialsPopup, 150);
        }

        #endregion Top Buttons

        #region Socials Buttons

        private void ButtonSocials_Click(object sender, RoutedEventArgs e)
        {
            // Acts as a toggle: a popup that is hidden or collapsed fades in, and a visible one
            // fades out.
            if (this.SocialsPopup.Visibility != Visibility.Visible)
            {
                Animations.FadeIn(this.SocialsPopup, 150);
                return;
            }

            Animations.FadeOut(this.SocialsPopup, 150);
        }

        // Open Community website
        private void ButtonCommunity_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_socialLinksSettings.CommunityUrl))
            {
                // Same pattern as the Home button; only a non-blank URL is opened.
                var startInfo = new ProcessStartInfo(_socialLinksSettings.CommunityUrl)
                {
                    UseShellExecute = true
                };
                using (Process.Start(startInfo))
                {
                }
            }
        }

        // Open Support website
        private void ButtonSupport_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_socialLinksSettings.SupportUrl))
            {
                // Same pattern as the Home button; only a non-blank URL is opened.
                var startInfo = new ProcessStartInfo(_socialLinksSettings.SupportUrl)
                {
                    UseShellExecute = true
                };
                using (Process.Start(startInfo))
                {
                }
            }
        }

        // Open Donate website
        private void ButtonDonate_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_socialLinksSettings.DonateUrl))
            {
                // Same pattern as the Home button; only a non-blank URL is opened.
                var startInfo = new ProcessStartInfo(_socialLinksSettings.DonateUrl)
                {
                    UseShellExecute = true
                };
                using (Process.Start(startInfo))
                {
                }
            }
        }
        #endregion Socials Buttons

        #region Game Buttons

        private void ButtonSettings_Click(object sender, RoutedEventArgs e)
        {
            // Modal; the dialog result is ignored, and no status check runs after it closes.
            var configurationForm = new SettingsDialog(this._realmlists);
            configurationForm.ShowDialog();
        }

        private async void ButtonCheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            // Needs no try/catch here because CheckForUpdates handles its own exceptions.
            await CheckForUpdates();
        }

        /// <summary>
        /// Order of steps: cancel any running download, optionally clear the cache, write config
        /// and realmlist, switch to the running state, then start the client. When a download is
        /// cancelled here, its catch block in DownloadButton_Click re-runs CheckForUpdates, which
        /// may then find the client running.
        /// </summary>
        private async void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The executable name comes back through the out parameter and is joined to
                // GamePath with '/' below.
                var clientExecutable = _gameUpdater.TryGetClientExecutable(out var executable);
                if (clientExecutable)
                {
                    if (_cancellationTokenSource != null)
                    {
                        // Only signals cancellation; DownloadButton_Click's finally disposes the
                        // source and sets the field to null.
                        await _cancellationTokenSource.CancelAsync();
                    }
                    
                    if(_userSettings.ClearCache)
                        _gameUpdater.DeleteCache();

                    // Passes a null locale, whereas DownloadButton_Click passes the locale the
                    // user picked after a fresh client download.
                    await _gameUpdater.SetupConfigAndRealmlist(_userSettings.Expansion, _userSettings.RealmList, this._realmlists, null);
                    ClientIsRunningUI();

                    // EnableRaisingEvents is required for Exited to be raised.
                    Process cProcess = new()
                    {
                        StartInfo = new ProcessStartInfo(_userSettings.GamePath + '/' + executable)
                        {
                            UseShellExecute = true
                        },
                        EnableRaisingEvents = true
                    };

                    cProcess.Exited += async (_, _) =>
                    {
                        // Decrement returns the new value, so only the exit that brings the count
                        // to zero triggers a refresh. Example: two clients started gives 2; the
                        // first exit leaves 1 and does nothing; the second reaches 0 and runs
                        // CheckForUpdates.
                        if (Interlocked.Decrement(ref this._runningClientProcessesCount) == 0)
                        {
                            // called on the Dispatcher thread, so no other client processes that are running will get here
                            // but there may be others running simultaneously that have not exited yet
                            await Dispatcher.InvokeAsync(async () =>
                            {
                                await CheckForUpdates();
                            });
                        }
                    };

                    // here to avoid race condition with the handler above
                    cProcess.Start();
                    Interlocked.Increment(ref this._runningClientProcessesCount);
                }
                else
                {
                    // Thrown into this method's own catch so the missing executable is reported
                    // through the same message box and ExceptionUI.
                    throw new InvalidOperationException("Client executable not found.");
                }
            }
            catch (Exception ex)
            {
                this.ShowExceptionMessageBox(ex);
            }
        }

        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // _filesToUpdate comes only from the last CheckForUpdates call, so this button acts on
            // that snapshot.
            if (this._filesToUpdate == null || this._filesToUpdate.Count == 0)
            {
                MessageBox.Show("Nothing to update.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                // Runs with CancellationToken.None and does not switch to DownloadingStatusUI, so
                // the Cancel button does not apply to an update.
                await _gameUpdater.UpdateClientFilesAsync(_userSettings.Expansion, this._filesToUpdate, CancellationToken.None);
                this._filesToUpdate = null;
                // Re-checks after clearing the list; this refills _filesToUpdate if anything is
                // still outdated.
                await CheckForUpdates();
            }
            catch (Exception ex)
            {
                ShowExceptionMessageBox(ex);
            }
        }

        private async void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            if(string.IsNullOrWhiteSpace(_userSettings.GamePath))
            {
                var configurationForm = new SettingsDialog(this._realmlists);
                // A null dialog result counts as false, so the download goes ahead only if the
                // settings dialog was confirmed.
                var result = configurationForm.ShowDialog() ?? false;
                if(!result)
                    return;
            }


            // setup a cancellationToken source that can be used to stop downloads
            _cancellationTokenSource = new CancellationTokenSource();

            try
            {
                DownloadingStatusUI();
                var existsCorrectWowClient = _gameUpdater.ExistsCorrectWowClient(_userSettings.Expansion);
                // Vanilla is fetched as one archive; other expansions download the client files
                // first and the remaining data through CDN records.
                if (_userSettings.Expansion == Expansion.Vanilla)
                {
                    // download zip archive from remote and extract it
                    await HandleZippedClientDownload(existsCorrectWowClient, _cancellationTokenSource.Token);
                }
                else // download the client, go through the configuration steps, then download the rest of the needed files.
                {
                    string locale;
                    // With no correct client present, the client files are downloaded first and a
                    // locale must be chosen; an existing client supplies its locale from its
                    // config file instead.
                    if (!existsCorrectWowClient)
                    {
                        // if we don't have a client, download the client first (Cata and beyond only)
                        var filesToUpdate =
                            await _gameUpdater.GetClientFilesToUpdateAsync(_userSettings.Expansion, 
                                _cancellationTokenSource.Token);
                        await _gameUpdater.UpdateClientFilesAsync(_userSettings.Expansion, filesToUpdate, _cancellationTokenSource.Token);

                        // handle configuring launcher / realmlist (Cata and beyond only)
                        var locales = await _gameUpdater.GetLocales(_userSettings.Expansion, _cancellationTokenSource.Token);
                        // The dialog reopens until it returns true with a non-blank locale, so
                        // closing or cancelling it only shows the error and asks again.
                        while (true)
                        {
                            var confirmClientLocale = new ClientLocaleDialog(locales, this._expansionToDefaultLocale[_userSettings.Expansion])
                            {
                                Owner = this
                            }.ShowDialog(out locale);

                            if (confirmClientLocale is true && !string.IsNullOrWhiteSpace(locale))
                            {
                                break;
                            }

                            MessageBox.Show("A game locale must be selected!", "Error",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        // Writes the config with the chosen locale before the CDN step, which
                        // needs that same locale.
                        await _gameUpdater.SetupConfigAndRealmlist(_userSettings.Expansion, _userSettings.RealmList, this._realmlists, locale);
                    }
                    else
                    {
                        // there was a client, we have to read the locale from the config file then
                        locale = _gameUpdater.GetLocaleFromConfig();
                    }

                    // Shows Play while the CDN records download; pressing it cancels this download
                    // through PlayButton_Click.
                    this.ReadyToPlayUI();

                    // The longest step; cancelling the token here ends in the
                    // OperationCanceledException handler below.
                    await _gameUpdater.DownloadCDNRecords(_userSettings.Expansion, locale, _cancellationTokenSource.Token);

                    // we need to call CheckForUpdates here so that we'll check the datafiles
                    await CheckForUpdates();
                }
            }
            catch (OperationCanceledException)
            {
                // expected any time a user clicks what would be `exit` on the downloader (the big cancel button), the download task will get cancelled
                await CheckForUpdates();
            }
            catch (Exception exception)
            {
                // Any other failure shows ExceptionUI; the finally block still clears the token
                // source.
                ShowExceptionMessageBox(exception);
            }
            finally
            {
                // Always runs, after either catch, so the CheckForUpdates in the cancellation
                // handler still sees a non-null source. Clearing it re-enables timer checks and
                // turns Cancel into a no-op.
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }

        private async Task HandleZippedClientDownload(bool existsCorrectWowClient, CancellationToken cancellationToken)
        {
            // Nothing is downloaded when a correct client is already present. The status check
            // runs either way.
            if (!existsCorrectWowClient)
            {
                await _gameUpdater.DownloadAndExtractZippedClient(_userSettings.Expansion, cancellationToken);
            }

            await CheckForUpdates();
        }

        private async void CancelUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // Only signals the token; whatever the running download does with it decides when
            // DownloadButton_Click reaches its catch blocks.
            if (_cancellationTokenSource != null)
            {
                await _cancellationTokenSource.CancelAsync();
            }
        }
        
        /// <summary>
        /// Converts the updater's byte counts into a percentage, a speed in megabits per second and
        /// a time estimate. Example: 500,000,000 of 1,000,000,000 bytes gives 50; 5,000,000 bytes
        /// in 2 s gives 40,000,000 / 2,000,000 = 20 Mbps; 20 Mbps is 2,500,000 bytes/s, so
        /// 500,000,000 bytes left takes 200 s, shown as "3:20 minutes".
        /// </summary>
        private void OnDownloadProgressChanged(object? sender, long downloadedSoFar, long totalSizeToDownload,
            long readBytesFromLastChange, TimeSpan elapsedTimeFromLastChange)
        {
            // The bar value is a percentage rounded to two decimals.
            DownloadBar.Value = Math.Round((double)downloadedSoFar / totalSizeToDownload * 100, 2);
            var bitsPerSecond =
                (int)Math.Round(readBytesFromLastChange * 8 / (elapsedTimeFromLastChange.TotalSeconds * 1000000), 0);
            var estimatedTimeLeft =
                TimeSpan.FromSeconds(bitsPerSecond > 0
                    ? (totalSizeToDownload - downloadedSoFar) / ((bitsPerSecond * 1000000) / 8)
                    : 0);
            this.DownloadedHolder.Text = downloadedSoFar.SizeSuffix();
            this.TotalSizeHolder.Text = totalSizeToDownload.SizeSuffix();
            // Hours are counted into the minutes: 3,900 s renders as "65:00 minutes".
            this.TimeRemainingHolder.Text = $"{(int)estimatedTimeLeft.TotalMinutes}:{estimatedTimeLeft.Seconds:D2} minutes";
            this.SpeedHolder.Text = $"({bitsPerSecond} Mbps)";
        }
        
        #endregion Game Buttons
        
        #region UI Functions

        #region Initialize UI
        
        /// <summary>
        /// DefaultUI runs first so the screen has a defined state before the expansion list and the
        /// cache checkbox are filled in.
        /// </summary>
        private void InitializeUI()
        {
            DefaultUI();
            ConfigureExpansionSelection();
            this.CheckBoxCache.IsChecked = _userSettings.ClearCache;
        }
        
        /// <summary>
        /// The combo box holds display names, not enum values; ExpansionComboBox_SelectionChanged
        /// maps the selected name back through GetEnumFromDisplayName.
        /// </summary>
        private void ConfigureExpansionSelection()
        {
            var availableExpansions = this.GetAvailableExpansionsForBrand();

            var expansionDisplayNamesForAvailable = availableExpansions.Select((expansion) => expansion.GetEnumDisplayName()).ToList();
            ExpansionComboBox.ItemsSource = expansionDisplayNamesForAvailable;
            
            // If there's only one expansion available, hide the combo-box and don't bother with the `if not valid -> use first option`
            if (_expansionSelectionSettings != null && _expansionSelectionSettings.AvailableExpansions?.Count == 1)
            {
                ExpansionComboBox.SelectedItem = _expansionSelectionSettings.AvailableExpansions.First().GetEnumDisplayName();
                ExpansionSelectionBorder.Visibility = Visibility.Collapsed;
            }
            else
            {
                ExpansionSelectionBorder.Visibility = Visibility.Visible;

                // Since the Expansion configured may not be a valid one for the brand -- (they could be using another brand's AppData settings)
                if (!availableExpansions.Contains(_userSettings.Expansion))
                {
                    // then we need to update the expansion to one that's valid
                    ExpansionComboBox.SelectedItem = availableExpansions.First().GetEnumDisplayName();
                }
                else
                {
                    ExpansionComboBox.SelectedItem = _userSettings.Expansion.GetEnumDisplayName();
                }
            }
        }

        private List<Expansion> GetAvailableExpansionsForBrand()
        {
            // A missing list in configuration means every value of the Expansion enum is offered.
            if (_expansionSelectionSettings.AvailableExpansions == null)
            {
                return Enum.GetValues<Expansion>().ToList();
            }

            return _expansionSelectionSettings.AvailableExpansions;
        }

        #endregion Initialize UI

        #region Default UI

        /// <summary>
        /// The state for an unconfigured launcher: only Download and Settings can be used, and the
        /// progress bar is reset to zero.
        /// </summary>
        private void DefaultUI()
        {
            PlayButton.IsEnabled = false;
            PlayButton.Visibility = Visibility.Collapsed;
            UpdateButton.IsEnabled = false;
            UpdateButton.Visibility = Visibility.Collapsed;
            CancelUpdateButton.IsEnabled = false;
            CancelUpdateButton.Visibility = Visibility.Collapsed;
            DownloadButton.IsEnabled = true;
            DownloadButton.Visibility = Visibility.Visible;
            ButtonSettings.IsEnabled = true;
            ButtonCheckUpdates.IsEnabled = false;
            spDownloadStatus.Visibility = Visibility.Hidden;
            DownloadBar.Visibility = Visibility.Visible;
            DownloadProgressText.Visibility = Visibility.Visible;
            DownloadBar.Value = 0;
            StatusHolder.Text = string.Empty;
            TipHolder.Text = string.Empty;
        }

        #endregion Default UI

        #region Ready To Download UI

        /// <summary>
        /// Locks every control except Cancel, including the expansion picker, so settings and
        /// expansion cannot change mid-download.
        /// </summary>
        private void DownloadingStatusUI()
        {
            DownloadButton.Visibility = Visibility.Collapsed;
            CancelUpdateButton.Visibility = Visibility.Visible;
            spDownloadStatus.Visibility = Visibility.Visible;
            this.TimeRemainingTextBlock.Visibility = Visibility.Visible;
            DownloadBar.Visibility = Visibility.Visible;
            DownloadProgressText.Visibility = Visibility.Visible;
            StatusHolder.Text = $"DOWNLOADING!";
            DownloadButton.IsEnabled = false;
            CancelUpdateButton.IsEnabled = true;
            ButtonSettings.IsEnabled = false;
            ButtonCheckUpdates.IsEnabled = false;
            ExpansionComboBox.IsEnabled = false;
            PlayButton.IsEnabled = false;
        }

        /// <summary>
        /// Leaves PlayButton as the earlier ReadyToPlayUI or NotReadyToPlayUI call set it; the
        /// time-remaining label is hidden until progress arrives.
        /// </summary>
        private void ReadyToDownloadUI()
        {
            // Game Control
            UpdateButton.Visibility = Visibility.Collapsed;
            DownloadButton.Visibility = Visibility.Visible;
            CancelUpdateButton.Visibility = Visibility.Collapsed;
            
            // Status Indicators
            TipHolder.Visibility = Visibility.Visible;
            spDownloadStatus.Visibility = Visibility.Visible;
            TimeRemainingHolder.Text = String.Empty;
            SpeedHolder.Text = String.Empty;
            TimeRemainingTextBlock.Visibility = Visibility.Hidden;
            DownloadBar.Visibility = Visibility.Visible;
            DownloadProgressText.Visibility = Visibility.Visible;
            StatusHolder.Text = "READY TO DOWNLOAD!";
            
            DownloadButton.IsEnabled = true;
            ButtonSettings.IsEnabled = true;
            ButtonCheckUpdates.IsEnabled = true;
            ExpansionComboBox.IsEnabled = true;
        }

        #endregion Ready To Download UI

        #region Fully Downloaded UI

        /// <summary>
        /// Fills the progress bar to its Maximum and hides the download status panel; Play
        /// visibility comes from the earlier ReadyToPlayUI call.
        /// </summary>
        private void FullyDownloadedUI()
        {
            // Game control
            UpdateButton.Visibility = Visibility.Collapsed;
            DownloadButton.Visibility = Visibility.Collapsed;
            CancelUpdateButton.Visibility = Visibility.Collapsed;
            
            // Status Indicators
            TipHolder.Visibility = Visibility.Visible;
            spDownloadStatus.Visibility = Visibility.Hidden;
            TimeRemainingHolder.Text = String.Empty;
            SpeedHolder.Text = String.Empty;
            TimeRemainingTextBlock.Visibility = Visibility.Hidden;
            DownloadBar.Visibility = Visibility.Visible;
            DownloadProgressText.Visibility = Visibility.Visible;
            DownloadBar.Value = DownloadBar.Maximum;
            StatusHolder.Text = $"READY TO PLAY!";
            TipHolder.Text = string.Empty;
            
            DownloadButton.IsEnabled = false;
            ButtonSettings.IsEnabled = true;
            ButtonCheckUpdates.IsEnabled = true;
            ExpansionComboBox.IsEnabled = true;
        }

        #endregion Fully Downloaded UI

        #region Updates Available UI

        /// <summary>
        /// Hides Play even when a client exists, so the update has to be applied before launching.
        /// </summary>
        private void UpdatesAvailableUI()
        {
            PlayButton.Visibility = Visibility.Collapsed;
            UpdateButton.Visibility = Visibility.Visible;
            DownloadButton.Visibility = Visibility.Collapsed;
            CancelUpdateButton.Visibility = Visibility.Collapsed;
            TipHolder.Visibility = Visibility.Visible;
            spDownloadStatus.Visibility = Visibility.Visible;
            TimeRemainingTextBlock.Visibility = Visibility.Hidden;
            DownloadBar.Visibility = Visibility.Visible;
            DownloadProgressText.Visibility = Visibility.Visible;
            StatusHolder.Text = $"CLIENT UPDATES AVAILABLE!";
            TipHolder.Text = "Please update the game.";
            UpdateButton.IsEnabled = true;
            ButtonSettings.IsEnabled = true;
            ButtonCheckUpdates.IsEnabled = true;
            ExpansionComboBox.IsEnabled = true;
        }

        #endregion Updates Available UI

        #region Ready To Play

        /// <summary>
        /// A partial state: it sets only Play and the tip text, and the caller sets the rest
        /// afterwards.
        /// </summary>
        private void ReadyToPlayUI()
        {
            PlayButton.Visibility = Visibility.Visible;
            TipHolder.Text = $"Ready to play!{Environment.NewLine}You can launch the game and let it download itself while playing.";
            PlayButton.IsEnabled = true;
        }

        /// <summary>
        /// Also partial; only Play is changed.
        /// </summary>
        private void NotReadyToPlayUI()
        {
            PlayButton.Visibility = Visibility.Collapsed;
            PlayButton.IsEnabled = false;
        }

        #endregion Ready To Play

        #region Client Is Running UI

        /// <summary>
        /// Play stays enabled, so more clients can be started; _runningClientProcessesCount tracks
        /// how many are still open.
        /// </summary>
        private void ClientIsRunningUI()
        {
            ButtonSettings.IsEnabled = true;
            ButtonCheckUpdates.IsEnabled = true;
            DownloadButton.IsEnabled = false;
            UpdateButton.IsEnabled = false;
            PlayButton.IsEnabled = true;
            spDownloadStatus.Visibility = Visibility.Hidden;
            DownloadBar.Visibility = Visibility.Visible;
            DownloadProgressText.Visibility = Visibility.Visible;
            PlayButton.Visibility = Visibility.Visible;
            DownloadButton.Visibility = Visibility.Collapsed;
            UpdateButton.Visibility = Visibility.Collapsed;
            CancelUpdateButton.Visibility = Visibility.Collapsed;
            StatusHolder.Text = $"Cannot check for updates when the game is running.";
            TipHolder.Text = $"Refresh status by checking for updates after the game is closed.";
        }
        
        #endregion Client Is Running UI
        
        #region Exception UI

        /// <summary>
        /// Disables every action button except Settings and Check for updates and hides the
        /// progress bar.
        /// </summary>
        private void ExceptionUI()
        {
            ButtonSettings.IsEnabled = true;
            ButtonCheckUpdates.IsEnabled = true;
            DownloadButton.IsEnabled = false;
            UpdateButton.IsEnabled = false;
            PlayButton.IsEnabled = false;
            CancelUpdateButton.IsEnabled = false;
            spDownloadStatus.Visibility = Visibility.Hidden;
            DownloadBar.Visibility = Visibility.Collapsed;
            DownloadProgressText.Visibility = Visibility.Collapsed;
            StatusHolder.Text = $"Something went wrong.";
            TipHolder.Text = "Use the Check for updates button to try to refresh the state.";
        }
        #endregion Exception UI
        
        private void ShowExceptionMessageBox(Exception ex, string? prependMessage = null)
        {
            ExceptionUI();
            // A null prependMessage concatenates as an empty string, so the text then starts with
            // a blank line.
            MessageBox.Show(prependMessage + Environment.NewLine + ex.Message, "Error!", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        
        #endregion UI Functions
        
        #region Settings UI

        /// <summary>
        /// Saved at once; PlayButton_Click reads ClearCache on each launch.
        /// </summary>
        private void CheckBoxCache_Checked(object sender, RoutedEventArgs e)
        {
            _userSettings.ClearCache = true;
            _userSettings.Save();
        }
        private void CheckBoxCache_Unchecked(object sender, RoutedEventArgs e)
        {
            _userSettings.ClearCache = false;
            _userSettings.Save();
        }

        /// <summary>
        /// Saves the new expansion, re-applies the game folder as the working directory, then
        /// re-checks status for that expansion.
        /// </summary>
        private async void ExpansionComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            var displayName = ExpansionComboBox.SelectedItem.ToString();
            _userSettings.Expansion = Dalnerex.Helpers.EnumDisplayNameHelper.GetEnumFromDisplayName<Expansion>(displayName);
            _userSettings.Save();

            SetOrResetCurrentDir();

            await this.CheckForUpdates();
        }

        /// <summary>
        /// A blank or missing folder clears GamePath in memory and falls back to the application's
        /// base directory; CheckForUpdates then shows DefaultUI for the blank path.
        /// </summary>
        private static void SetOrResetCurrentDir()
        {
            if (!string.IsNullOrWhiteSpace(_userSettings.GamePath) && Directory.Exists(_userSettings.GamePath))
            {
                Environment.CurrentDirectory = _userSettings.GamePath;
            }
            else
            {
                _userSettings.GamePath = string.Empty;
                Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            }
        }
        #endregion Settings UI

        #region Helper Functions

        // Responsible for toggling round edges on/off for weird ass window size when maximized.
        private void Window_StateChanged(object sender, EventArgs e)
        {
            // Round Edges Off
            if (this.WindowState == WindowState.Maximized)
            {
                this.MainBorder.Margin = new Thickness(8, 8, 5, 8);
                return;
            }

            // Round Edges On
            if (this.WindowState == WindowState.Normal)
            {
                this.MainBorder.Margin = new Thickness(0);
            }
        }
        
        /// <summary>
        /// The feed is fetched when nothing is loaded yet or the last fetch is more than five
        /// minutes old; otherwise the cached items are shown again for the current expansion.
        /// </summary>
        private async Task DownloadAndShowRssNews()
        {
            try
            {
                if (_rssFeedService.RssItemsByExpansion == null || DateTime.Now - _lastRssFeedDownload > TimeSpan.FromMinutes(5))
                {
                    var requestUrl = _downloadSettings.RSSFeedsByExpansionJsonUrl;
                    await _rssFeedService.DownloadRssItemsByExpansion(requestUrl, null);
                    _lastRssFeedDownload = DateTime.Now;
                }
            }
            catch(Exception e)
            {
                // Sets ExceptionUI and returns normally, so the calling CheckForUpdates goes on
                // and replaces that state with whatever it finds next.
                ShowExceptionMessageBox(e, "Could not load the news data.");
                return;
            }

            if (this._rssFeedService.RssItemsByExpansion!.TryGetValue(_userSettings.Expansion, out var newsItemsRows))
            {
                this.RssFeedViewer.ShowItems(newsItemsRows);
            }
            else
            {
                // An expansion with no feed entry gets an empty list, which replaces any news
                // shown for the previous expansion.
                this.RssFeedViewer.ShowItems(new List<List<RssItem>>());
            }
        }
        
        protected override void OnClosed(EventArgs e)
        {
            // Stops the timer so no status check is queued after the window has closed.
            _periodicTimer?.Stop();
            _periodicTimer = null;
            base.OnClosed(e);
        }
        #endregion Helper Functions
    }
}
