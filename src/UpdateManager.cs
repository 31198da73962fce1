/*
 * Asks a configured URL for a JSON update description and compares its version with a built-in
 * current version. The resulting UpdateInfo carries into the download step, which streams the
 * installer to the temp folder and returns its path for InstallUpdate. InstallUpdate launches the
 * installer elevated and shuts the application down. All requests share one HttpClient with a
 * 10-second timeout. Failures come back as null or false, except disk or permission errors during
 * the download.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace ixmevel
{
    /// <summary>
    /// Matches the JSON returned by the update check by property name, ignoring case.
    /// CurrentVersion and UpdateAvailable are overwritten locally after parsing.
    /// </summary>
    public class UpdateInfo
    {
        public bool UpdateAvailable { get; set; }
        public string CurrentVersion { get; set; } = "";
        public string LatestVersion { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
        public string ReleaseNotes { get; set; } = "";
        public string[] Changelog { get; set; } = Array.Empty<string>();
        public string ReleaseDate { get; set; } = "";
        public long FileSize { get; set; } = 0;
        public bool ForceUpdate { get; set; } = false;
    }

    public static class UpdateManager
    {
        /// <summary>
        /// Read on every access, so a changed setting applies to the next check or download.
        /// </summary>
        private static string UpdateCheckUrl => Properties.Settings.Default.UpdateCheckUrl;
        /// <summary>
        /// The only version compared against. It is not read from the assembly.
        /// </summary>
        private static readonly string CurrentVersion = "1.0.0";
        private static readonly System.Net.Http.HttpClient httpClient = new System.Net.Http.HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        /// <summary>
        /// Returns null when the request fails, the body fails to parse, or it parses to null.
        /// Otherwise it returns the info with UpdateAvailable set, so callers must check that flag
        /// and not only null.
        /// </summary>
        public static async Task<UpdateInfo?> CheckForUpdatesAsync()
        {
            try
            {
                var response = await httpClient.GetStringAsync(UpdateCheckUrl);
                var updateInfo = System.Text.Json.JsonSerializer.Deserialize<UpdateInfo>(response, new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                if (updateInfo != null)
                {
                    // Replaces any value from the JSON so the local version is what gets
                    // displayed.
                    updateInfo.CurrentVersion = CurrentVersion;
                    
                    // Check if there's actually a newer version
                    if (IsNewerVersion(updateInfo.LatestVersion, CurrentVersion))
                    {
                        updateInfo.UpdateAvailable = true;
                        return updateInfo;
                    }
                    else
                    {
                        updateInfo.UpdateAvailable = false;
                        return updateInfo;
                    }
                }
            }
            catch (Exception)
            {
                // Don't crash the application
                return null;
            }

            return null;
        }

        public static async Task<string?> DownloadUpdateAsync(UpdateInfo updateInfo, IProgress<int>? progress = null)
        {
            try
            {
                // The installer is run elevated, so it is fetched only over the scheme that the
                // update check itself uses.
                if (!Uri.TryCreate(updateInfo.DownloadUrl, UriKind.Absolute, out Uri? downloadUri) || downloadUri.Scheme != new Uri(UpdateCheckUrl).Scheme)
                {
                    return null;
                }

                // Fixed file name, so each download replaces the previous one through
                // FileMode.Create.
                string tempPath = Path.Combine(Path.GetTempPath(), "PelsaDexOrganizerUpdate.exe");
                
                // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk
                // in 8 KB chunks rather than buffered in memory.
                using var response = await httpClient.GetAsync(updateInfo.DownloadUrl, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();

                // A missing Content-Length gives 0, which turns off progress reports below.
                long totalBytes = response.Content.Headers.ContentLength ?? 0;
                long downloadedBytes = 0;

                using var contentStream = await response.Content.ReadAsStreamAsync();
                using var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None);

                byte[] buffer = new byte[8192];
                int bytesRead;

                while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await fileStream.WriteAsync(buffer, 0, bytesRead);
                    downloadedBytes += bytesRead;

                    if (totalBytes > 0 && progress != null)
                    {
                        // Multiplies before dividing to keep integer precision: 8192 of 16384
                        // bytes gives 819200 / 16384 = 50.
                        int percentage = (int)((downloadedBytes * 100) / totalBytes);
                        progress.Report(percentage);
                    }
                }

                return tempPath;
            }
            catch (Exception ex) when (ex is System.Net.Http.HttpRequestException || ex is TaskCanceledException)
            {
                // A failed or timed-out connection gives null; a disk or permission error reaches
                // the caller, which shows its message.
                return null;
            }
        }

        /// <summary>
        /// Returns false if the process cannot start, which includes the user declining the
        /// elevation prompt. After a successful start it asks the application to shut down and
        /// returns true.
        /// </summary>
        public static bool InstallUpdate(string installerPath)
        {
            try
            {
                // Start the installer
                var processStartInfo = new ProcessStartInfo
                {
                    FileName = installerPath,
                    UseShellExecute = true,
                    Verb = "runas" // Request admin privileges
                };

                Process.Start(processStartInfo);

                // Close current application
                Application.Current.Shutdown();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Compares using System.Version, so 1.0.1 against 1.0.0 gives true. An empty or unparsable
        /// latest version throws inside and gives false, so a malformed feed never offers an
        /// update.
        /// </summary>
        private static bool IsNewerVersion(string latestVersion, string currentVersion)
        {
            try
            {
                var latest = new Version(latestVersion);
                var current = new Version(currentVersion);
                return latest > current;
            }
            catch
            {
                return false;
            }
        }

        public static string FormatFileSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB" };
            decimal len = bytes;
            int order = 0;

            // Divides by 1024 while the rounded quotient is at least 1, so the unit steps up from
            // about half a unit. 1536 bytes rounds 1.5 to 2 and shows 1.5 KB. 600 bytes rounds
            // 0.59 to 1 and shows 0.6 KB. 512 bytes rounds 0.5 to 0 under banker's rounding and
            // stays 512.0 B.
            while (Math.Round(len / 1024) >= 1)
            {
                order++;
                len = len / 1024;
            }

            return $"{len:N1} {sizes[order]}";
        }
    }
}
