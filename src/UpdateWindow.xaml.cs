/*
 * Presents one UpdateInfo and acts on the user's choice: download and install, postpone, or skip
 * this version. The constructor fills every field at once, and a forced update disables the two
 * ways to decline. The download handler locks the buttons, shows live progress while the installer
 * streams to disk, then hands the file to UpdateManager.InstallUpdate. The other two handlers
 * record the choice in the application settings and close the dialog with a false result.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace ixmevel
{
    public partial class UpdateWindow : Window
    {
        private readonly UpdateInfo updateInfo;
        /// <summary>
        /// Guards Download_Click against a second run while the first is still awaiting.
        /// </summary>
        private bool isDownloading = false;

        public UpdateWindow(UpdateInfo updateInfo)
        {
            InitializeComponent();
            this.updateInfo = updateInfo;
            // Called after InitializeComponent because it writes to the named controls created
            // there.
            LoadUpdateInfo();
        }

        private void LoadUpdateInfo()
        {
            CurrentVersionText.Text = updateInfo.CurrentVersion;
            LatestVersionText.Text = updateInfo.LatestVersion;
            // A parsable date is reformatted to a short month form. Anything else, including an
            // empty string, is shown unchanged.
            ReleaseDateText.Text = DateTime.TryParse(updateInfo.ReleaseDate, out DateTime releaseDate) 
                ? releaseDate.ToString("MMM dd, yyyy") 
                : updateInfo.ReleaseDate;
            FileSizeText.Text = UpdateManager.FormatFileSize(updateInfo.FileSize);

            // Populate changelog
            ChangelogPanel.Children.Clear();
            // Changelog entries take priority. Release notes appear only when the list is null or
            // empty, and with neither the panel stays empty.
            if (updateInfo.Changelog != null && updateInfo.Changelog.Length > 0)
            {
                foreach (string change in updateInfo.Changelog)
                {
                    var textBlock = new TextBlock
                    {
                        Text = $"• {change}",
                        Margin = new Thickness(0, 2, 0, 2),
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 12
                    };
                    ChangelogPanel.Children.Add(textBlock);
                }
            }
            else if (!string.IsNullOrEmpty(updateInfo.ReleaseNotes))
            {
                var textBlock = new TextBlock
                {
                    Text = updateInfo.ReleaseNotes,
                    Margin = new Thickness(0, 2, 0, 2),
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12
                };
                ChangelogPanel.Children.Add(textBlock);
            }

            // Show force update warning if needed
            if (updateInfo.ForceUpdate)
            {
                // Only the decline buttons are disabled. Download stays available, and the finally
                // block in Download_Click keeps the decline buttons disabled.
                RemindLaterButton.IsEnabled = false;
                SkipVersionButton.IsEnabled = false;
                StatusText.Text = "This is a critical update and must be installed.";
            }
        }

        private async void Download_Click(object sender, RoutedEventArgs e)
        {
            if (isDownloading) return;

            try
            {
                isDownloading = true;
                DownloadButton.IsEnabled = false;
                RemindLaterButton.IsEnabled = false;
                SkipVersionButton.IsEnabled = false;
                ProgressPanel.Visibility = Visibility.Visible;
                StatusText.Text = "Downloading update...";

                // Set up progress reporting
                var progress = new Progress<int>(percentage =>
                {
                    DownloadProgressBar.Value = percentage;
                    ProgressText.Text = $"{percentage}%";
                });

                // Download the update
                string? installerPath = await UpdateManager.DownloadUpdateAsync(updateInfo, progress);

                // Null covers a download-URL scheme mismatch and network failures or timeouts. The
                // file check also rejects a path whose file no longer exists.
                if (!string.IsNullOrEmpty(installerPath) && File.Exists(installerPath))
                {
                    StatusText.Text = "Download completed. Installing update...";
                    ProgressText.Text = "Installing...";

                    // Small delay to show completion message
                    await System.Threading.Tasks.Task.Delay(1000);

                    // Install the update
                    if (UpdateManager.InstallUpdate(installerPath))
                    {
                        StatusText.Text = "Update installer started. Application will close...";
                        // The UpdateManager will close the application
                    }
                    else
                    {
                        StatusText.Text = "Failed to start installer. You can manually run it from your Downloads folder.";
                        MessageBox.Show(
                            $"The update installer has been downloaded to:\n{installerPath}\n\nPlease run it manually to complete the update.",
                            "Update Downloaded",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                }
                else
                {
                    StatusText.Text = "Download failed. Please try again later.";
                    MessageBox.Show(
                        "Failed to download the update. Please check your internet connection and try again.",
                        "Download Failed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Receives errors that DownloadUpdateAsync lets through, such as disk or
                // permission failures, and any other exception raised in this handler.
                StatusText.Text = "An error occurred during update.";
                MessageBox.Show(
                    $"An error occurred while updating: {ex.Message}",
                    "Update Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every outcome, including after the installer has started, and restores
                // the buttons. The decline buttons stay disabled for forced updates.
                isDownloading = false;
                DownloadButton.IsEnabled = true;
                if (!updateInfo.ForceUpdate)
                {
                    RemindLaterButton.IsEnabled = true;
                    SkipVersionButton.IsEnabled = true;
                }
                ProgressPanel.Visibility = Visibility.Collapsed;
            }
        }

        private void RemindLater_Click(object sender, RoutedEventArgs e)
        {
            // Reset the last update check to current time minus 23 hours
            Properties.Settings.Default.LastUpdateCheck = DateTime.Now.AddHours(-23);
            // Saved at once so the postponement survives a restart.
            Properties.Settings.Default.Save();

            // Setting DialogResult needs the window to have been opened with ShowDialog. The
            // caller then receives false.
            DialogResult = false;
            Close();
        }

        private void SkipVersion_Click(object sender, RoutedEventArgs e)
        {
            // Remember to skip this version
            Properties.Settings.Default.SkippedVersion = updateInfo.LatestVersion;
            // Stores the version string exactly as received in the update feed.
            Properties.Settings.Default.Save();

            // Gives the same false result as postponing, so a caller cannot tell the two apart
            // from DialogResult alone.
            DialogResult = false;
            Close();
        }
    }
}
