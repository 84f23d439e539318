/*
 * Updates the running launcher in place. CheckForUpdatesAsync reads a version string from a
 * configured URL and compares it with the executing assembly's version. PerformUpdateAsync
 * downloads the new build as a zip into a temp folder, writes a batch script beside it, starts
 * that script and shuts the WPF application down. The script then replaces the application files
 * from the zip and relaunches once the process is gone. Both methods catch every exception and
 * show it in a message box instead of rethrowing, so callers only see false or a normal return.
 */
using System.Windows;
using Microsoft.Extensions.Options;
using Dalnerex.Library.Downloader;
using Dalnerex.Settings;

namespace Dalnerex.Library {
    public class LauncherUpdater(IDownloaderService downloaderService, IOptions<LauncherUpdaterSettings> launcherUpdaterSettings)
        : ILauncherUpdater {
        private readonly IDownloaderService _downloaderService = downloaderService;
        private readonly LauncherUpdaterSettings _launcherUpdaterSettings = launcherUpdaterSettings.Value;
        /// <summary>
        /// Version comparison goes part by part numerically, so a remote 1.10 is newer than a
        /// current 1.9.0.0.
        /// </summary>
        private readonly Version _currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!;
        private readonly string _updateDirectory = Path.Combine(Path.GetTempPath(), "ElviVo Launcher updates");
        private const string UPDATE_ZIP_NAME = "update.zip";
        /// <summary>
        /// Built from the same temp folder as _updateDirectory, so the zip lands inside the folder
        /// that PerformUpdateAsync recreates.
        /// </summary>
        private readonly string _updateZipPath = Path.Combine(Path.Combine(Path.GetTempPath(), "ElviVo Launcher updates"), UPDATE_ZIP_NAME);
        private readonly string _applicationDirectory = Path.GetDirectoryName(Environment.ProcessPath)!;

        public async Task<bool> CheckForUpdatesAsync(CancellationToken cancellationToken,
            IProgress<double>? progress = null) {
            try {
                await using var latestVersionTextStream = await _downloaderService.GetStream(_launcherUpdaterSettings.LauncherVersionUrl, cancellationToken);
                using StreamReader reader = new StreamReader(latestVersionTextStream);
                progress?.Report(0.5);
                // Only the first line is read and trimmed; text that Version cannot parse throws
                // and ends in the catch below, which returns false.
                var latestVersionText = await reader.ReadLineAsync();
                if (latestVersionText != null) {
                    var latestVersion = new Version(latestVersionText.Trim());
                    progress?.Report(1);
                    // The test is strictly greater, so an equal or older remote version reports no
                    // update.
                    return latestVersion > _currentVersion;
                } else {
                    throw new InvalidOperationException("Error reading the latest version. readLine was null.");
                }
            } catch (Exception ex) {
                MessageBox.Show($"Error checking for updates: {ex.Message}", "Check for updates error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        public async Task PerformUpdateAsync(CancellationToken cancellationToken,
            IProgress<double>? progress = null) {
            var updateDirInfo = new DirectoryInfo(_updateDirectory);
            try {
                if (string.IsNullOrEmpty(_applicationDirectory)) {
                    throw new InvalidOperationException("Error reading the application directory. _applicationDirectory is null or empty.");
                }
                // Delete existing update directory if it exist and create a new one
                if (updateDirInfo.Exists) {
                    // The recursive delete clears leftovers from an earlier run before the new zip
                    // and script are written.
                    updateDirInfo.Delete(true);
                }
                updateDirInfo = Directory.CreateDirectory(_updateDirectory);
                progress?.Report(0.3);

                // Save latest version zip to the update directory
                await using var zipStream = await _downloaderService.GetStream(_launcherUpdaterSettings.LauncherDownloadUrl, cancellationToken);
                // The inner using closes the file before the script is written and started, so the
                // script never opens a zip that this process still holds open.
                await using (var fileToWrite = File.Open(_updateZipPath, FileMode.Create, FileAccess.ReadWrite)) {
                    await zipStream.CopyToAsync(fileToWrite, cancellationToken);
                }

                progress?.Report(0.7);

                // Create and save update script
                var scriptPath = Path.Combine(_updateDirectory, "update.bat");
                var script = GetUpdateScript();
                await File.WriteAllTextAsync(scriptPath, script, cancellationToken);

                progress?.Report(1);

                // Starting the update script and shutting down the launcher
                await Task.Delay(200);
                // UseShellExecute lets Windows run the .bat through its file association; the
                // script is started but not awaited, and Shutdown follows at once.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo {
                    FileName = scriptPath,
                    CreateNoWindow = false,
                    UseShellExecute = true
                });
                Application.Current.Shutdown();
            } catch (Exception ex) {
                MessageBox.Show($"Error during updating the launcher: {ex.Message}", "Update error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The script waits two seconds, then force-kills any process whose image name matches this
        /// executable in case it has not exited. It extracts the zip over the application directory
        /// with -Force so existing files are overwritten, starts the executable again, and deletes
        /// the zip and, through %~f0, its own file.
        /// </summary>
        private string GetUpdateScript() {
            // Terminate the launcher process, unpacks the new version files, starting the updated launcher and remove the downloaded update files
            return
$@"@echo off
timeout /t 2 /nobreak > nul
echo Terminating launcher process...
taskkill /f /im ""{Path.GetFileName(Environment.ProcessPath)}""
echo Extracting update files...
powershell -Command ""Expand-Archive -Path '{_updateZipPath}' -DestinationPath '{_applicationDirectory}' -Force""
echo Starting updated launcher...
start """" ""{Environment.ProcessPath}""
echo Cleaning up temporary files...
del ""{_updateZipPath}""
del ""%~f0""";
        }
    }
}
