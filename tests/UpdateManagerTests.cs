/*
 * Tests UpdateManager end to end against the local update server in stubs/UpdateServer, run as a
 * child process. Each test gets its own temporary installers folder and free port, and the
 * constructor points the UpdateCheckUrl setting at that port. A test writes its installer files
 * first and then calls StartServer, which waits until the server listens. Dispose stops any server
 * and deletes the folder. Tests that never start a server leave the port unanswered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace ixmevel.Tests
{
    public class UpdateManagerTests : IDisposable
    {
        private readonly string _installersFolder = Directory.CreateTempSubdirectory("updates").FullName;
        private readonly int _port = FreePort();
        private Process? _server;

        public UpdateManagerTests()
        {
            Properties.Settings.Default["UpdateCheckUrl"] = $"http://127.0.0.1:{_port}/update-check.php";
        }

        /// <summary>
        /// Binding port 0 lets the system pick a free port. The probe is stopped before returning,
        /// so nothing listens on that number when the caller uses it.
        /// </summary>
        internal static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void StartServer()
        {
            // The stand-in update server, built beside the tests, on this machine only.
            var startInfo = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            // Runs UpdateServer.dll from the test output directory with the folder and the port as
            // its two arguments.
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "UpdateServer.dll"));
            startInfo.ArgumentList.Add(_installersFolder);
            startInfo.ArgumentList.Add(_port.ToString());
            _server = Process.Start(startInfo)!;
            // Blocks until the server's first output line, so no request is sent before it
            // listens. A server that fails to start fails this assertion.
            Assert.StartsWith("Listening", _server.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            // _server is null when the test never started one. Waiting for exit means the folder
            // is not deleted while the server still runs.
            _server?.Kill();
            _server?.WaitForExit();
            Directory.Delete(_installersFolder, true);
        }

        [Fact]
        public async Task NewerInstallerIsOfferedAndDownloaded()
        {
            var installer = new byte[200_000];
            // A fixed seed gives the same 200,000 bytes on each run; they are compared byte for
            // byte after the download.
            new Random(7).NextBytes(installer);
            // The older 1.0.0 installer must be skipped, because the server answers with the
            // highest version, 1.2.0.
            File.WriteAllBytes(Path.Combine(_installersFolder, "1.0.0.exe"), new byte[10]);
            File.WriteAllBytes(Path.Combine(_installersFolder, "1.2.0.exe"), installer);
            // The server drops the blank line, so the changelog expected below has two entries.
            File.WriteAllLines(Path.Combine(_installersFolder, "1.2.0.txt"), new[] { "Faster start", "", "Fixed tile order" });
            StartServer();

            var updateInfo = await UpdateManager.CheckForUpdatesAsync();

            Assert.NotNull(updateInfo);
            Assert.True(updateInfo.UpdateAvailable);
            Assert.Equal("1.0.0", updateInfo.CurrentVersion);
            Assert.Equal("1.2.0", updateInfo.LatestVersion);
            Assert.Equal(installer.Length, updateInfo.FileSize);
            Assert.Equal(new[] { "Faster start", "Fixed tile order" }, updateInfo.Changelog);

            var progress = new RecordedProgress();
            string? downloadedPath = await UpdateManager.DownloadUpdateAsync(updateInfo, progress);

            Assert.NotNull(downloadedPath);
            Assert.Equal(installer, File.ReadAllBytes(downloadedPath));
            Assert.Equal(100, progress.Reports[^1]);
        }

        [Fact]
        public async Task DownloadOnAnotherSchemeThanTheCheckIsRefused()
        {
            File.WriteAllBytes(Path.Combine(_installersFolder, "1.2.0.exe"), new byte[10]);
            StartServer();
            // The check URL becomes https after the server starts while the download URL stays
            // http. The test expects null for that mismatch.
            Properties.Settings.Default["UpdateCheckUrl"] = $"https://127.0.0.1:{_port}/update-check.php";
            var updateInfo = new UpdateInfo { LatestVersion = "1.2.0", DownloadUrl = $"http://127.0.0.1:{_port}/1.2.0.exe" };

            Assert.Null(await UpdateManager.DownloadUpdateAsync(updateInfo));
        }

        [Fact]
        public async Task OnlyTheCurrentVersionGivesNoUpdate()
        {
            File.WriteAllBytes(Path.Combine(_installersFolder, "1.0.0.exe"), new byte[10]);
            StartServer();

            var updateInfo = await UpdateManager.CheckForUpdatesAsync();

            Assert.NotNull(updateInfo);
            Assert.False(updateInfo.UpdateAvailable);
        }

        [Fact]
        public async Task NoServerGivesNull()
        {
            Assert.Null(await UpdateManager.CheckForUpdatesAsync());
        }

        [Theory]
        [InlineData(500, "500.0 B")]
        [InlineData(1536, "1.5 KB")]
        [InlineData(3 * 1024 * 1024, "3.0 MB")]
        public void FormatFileSizeUsesTheLargestFittingUnit(long bytes, string expected)
        {
            // Invariant culture makes the decimal separator a point. The cases: 1536 / 1024 = 1.5
            // KB; 3,145,728 bytes = 3.0 MB; 500 stays in bytes.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal(expected, UpdateManager.FormatFileSize(bytes));
        }

        // Records each report as it is made; Progress<T> would post them to the thread pool.
        private sealed class RecordedProgress : IProgress<int>
        {
            public List<int> Reports { get; } = new List<int>();

            public void Report(int value)
            {
                Reports.Add(value);
            }
        }
    }
}
