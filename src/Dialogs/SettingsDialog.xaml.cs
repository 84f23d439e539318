/*
 * Settings window for two persisted values: the realm list choice and the game folder. The
 * constructor fills the realm combo box and restores the saved choice if it is still offered. The
 * hiding ShowDialog attaches the window to the main window and displays the stored path. Browsing
 * to a new folder saves it, makes it the process working directory, awaits the main window's
 * update check, and then closes with a true result. Realm selection changes are saved as they
 * happen.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using Dalnerex.Library;
using Dalnerex.Properties;

namespace Dalnerex.Dialogs
{
    public partial class SettingsDialog : Window
    {
        /// <summary>
        /// Static reference to the shared default settings instance, so changes made here are seen
        /// by any other code that reads Settings.Default.
        /// </summary>
        private static readonly Properties.Settings _userSettings = Properties.Settings.Default;
        public SettingsDialog(List<string> realmlists)
        {
            InitializeComponent();
            RealmlistComboBox.ItemsSource = realmlists;

            // The saved realm is restored only if it is still among the offered entries. Otherwise
            // the first entry is selected.
            if (!string.IsNullOrWhiteSpace(_userSettings.RealmList) && realmlists.Contains(_userSettings.RealmList))
            {
                RealmlistComboBox.SelectedItem = _userSettings.RealmList;
            }
            else
            {
                RealmlistComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The new modifier hides Window.ShowDialog, so this version runs only when it is called
        /// through a SettingsDialog-typed reference.
        /// </summary>
        public new bool? ShowDialog()
        {
            Owner = Application.Current.MainWindow;
            Animations.FadeIn(this, 150);

            if (string.IsNullOrWhiteSpace(_userSettings.GamePath))
            {
                GameLocationTextBox.Text = "None...";
                ButtonOpenFolder.Visibility = Visibility.Collapsed;
            }
            else
            {
                GameLocationTextBox.Text = _userSettings.GamePath;
                // The open-folder button is shown only if the saved path still exists on disk.
                ButtonOpenFolder.Visibility = Directory.Exists(_userSettings.GamePath) ? Visibility.Visible : Visibility.Collapsed;
            }
            return base.ShowDialog();
        }

        private async void ButtonBrowse_Click(object sender, RoutedEventArgs e)
        {
            var mainWindow = Application.Current.MainWindow as Launcher;
            // If the main window is not a Launcher, the click does nothing at all.
            if (mainWindow != null)
            {
                try
                {
                    using (var fbd = new System.Windows.Forms.FolderBrowserDialog())
                    {

                        System.Windows.Forms.DialogResult result = fbd.ShowDialog();

                        // Only the OK result with a non-blank path goes ahead. Cancelling leaves
                        // the settings untouched and this dialog open.
                        if (result.ToString() == "OK" && !string.IsNullOrWhiteSpace(fbd.SelectedPath))
                        {
                            GameLocationTextBox.Text = fbd.SelectedPath;
                            _userSettings.GamePath = fbd.SelectedPath;
                            _userSettings.Save();
                            // Relative paths used elsewhere in the process now resolve against the
                            // chosen game folder.
                            Environment.CurrentDirectory = _userSettings.GamePath;
                            ButtonOpenFolder.Visibility = Directory.Exists(_userSettings.GamePath) ? Visibility.Visible : Visibility.Collapsed;
                            // The update check is awaited before the fade-out and close, so the
                            // dialog stays open while it runs. Any exception it throws is shown in
                            // the message box below.
                            await mainWindow.CheckForUpdates();
                            Animations.FadeOut(this, 150);
                            DialogResult = true;
                            Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        /// <summary>
        /// Closes with an explicit false result after starting the fade-out.
        /// </summary>
        private void ButtonNo_Click(object sender, RoutedEventArgs e)
        {
            Animations.FadeOut(this, 150);
            DialogResult = false;
            Close();
        }

        private void ButtonOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            // Checks again at click time, because the folder may have been removed after the
            // dialog was shown.
            if (!string.IsNullOrWhiteSpace(_userSettings.GamePath) && Directory.Exists(_userSettings.GamePath))
            {
                ProcessStartInfo startInfo = new()
                {
                    FileName = _userSettings.GamePath, // Open the directory
                    UseShellExecute = true, // Use the operating system shell to open it
                    Verb = "open" // Open it in an Explorer window
                };
                Process.Start(startInfo);
            }
        }

        private void RealmlistComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var value = RealmlistComboBox.SelectedItem.ToString() ?? "";

            // Each change is saved at once, not when the dialog closes.
            _userSettings.RealmList = value;
            _userSettings.Save();
        }

        /// <summary>
        /// Closes without setting DialogResult or fading out, so the caller's ShowDialog returns
        /// false.
        /// </summary>
        private void ButtonExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
