/*
 * Tests LicenseService against a local Python HTTP server and against a port where nothing
 * listens. Licence state stays out of the real user profile because the constructor points
 * XDG_DATA_HOME at a new temporary folder, where license.json is expected. Tests that need a
 * server start it on a free port, and Dispose kills it together with its child processes. Receipts
 * are written straight to disk to check that a new service refuses a bad signature or another
 * machine's ID.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using AdbStudio.Models;
using AdbStudio.Services;
using Xunit;
using static AdbStudio.Tests.StubEnvironment;

namespace AdbStudio.Tests
{
    // License & Updates against stubs/server.py; the licence data lives in a temporary folder
    public class LicenseTests : IDisposable
    {
        /// <summary>
        /// A unique path for each test instance; it is not created here, so a test that never saves
        /// leaves no folder.
        /// </summary>
        private readonly string _dataHome = TempPath();
        private Process? _server;

        /// <summary>
        /// This variable is process-wide, which is one reason the assembly turns off parallel test
        /// runs.
        /// </summary>
        public LicenseTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);

        public void Dispose()
        {
            // Kill(true) also ends the server's child processes; both calls do nothing when no
            // server was started.
            _server?.Kill(true);
            _server?.Dispose();
        }

        /// <summary>
        /// The file LicenseService is expected to write under XDG_DATA_HOME; tests only check
        /// whether it exists.
        /// </summary>
        private string LicenseFile => Path.Combine(_dataHome, "AdbStudio", "license.json");

        private static int FreePort()
        {
            // Port 0 lets the OS pick a free port. The listener is stopped at once, so the port
            // can go to the server or serve as an address where nothing answers.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private string StartServer()
        {
            int port = FreePort();
            // The script path is quoted so a repository path with spaces still works, and stdout
            // is redirected so the readiness line can be read.
            _server = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Stubs, "server.py")}\" {port}") { RedirectStandardOutput = true })!;
            // This blocks until the server prints its listening line, so no request is sent before
            // the server is up.
            Assert.StartsWith("listening", _server.StandardOutput.ReadLine());
            return $"http://127.0.0.1:{port}";
        }

        private void SaveReceipt(string machineId, string signature)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LicenseFile)!);
            // Only MachineId and the signature vary between callers; MachineId decides whether the
            // receipt belongs to this machine.
            var payload = new LicensePayload { LicenseKey = "ADBS-PRO-0000-0000", CustomerEmail = "someone@example.org", Edition = "Pro", MachineId = machineId, IssuedAt = "2026-01-01", ExpiresAt = "Lifetime" };
            File.WriteAllText(LicenseFile, JsonSerializer.Serialize(new SignedLicenseReceipt { Payload = payload, Signature = signature }));
        }

        [Fact]
        public async Task Activation_through_the_server_is_refused_and_stays_free()
        {
            var license = new LicenseService { ServerBaseUrl = StartServer() };
            // A well-formed key goes to the server, which answers 403; the refusal must leave
            // IsPro false and write no receipt.
            var (ok, message) = await license.ActivateLicenseAsync("ADBS-PRO-1234-5678", "me@example.org");
            Assert.False(ok);
            Assert.StartsWith("License server rejected key (403): ", message);
            Assert.Contains("issues no licences", message);
            Assert.False(license.IsPro);
            Assert.False(File.Exists(LicenseFile));
        }

        [Fact]
        public async Task Empty_key_asks_for_a_valid_license_key()
        {
            // A key of only spaces gets the prompt message; no server is set up for this test.
            var (ok, message) = await new LicenseService().ActivateLicenseAsync("  ", "");
            Assert.False(ok);
            Assert.StartsWith("Please enter a valid license key", message);
        }

        [Fact]
        public async Task Key_the_offline_check_refuses_is_refused_when_no_server_answers()
        {
            // The port from FreePort is closed again, so the connection fails and the key must not
            // be accepted as Pro.
            var license = new LicenseService { ServerBaseUrl = $"http://127.0.0.1:{FreePort()}" };
            var (ok, message) = await license.ActivateLicenseAsync("ADBS-PRO-1234-5678", "");
            Assert.False(ok);
            Assert.StartsWith("Could not reach License Server", message);
            Assert.False(license.IsPro);
        }

        [Fact]
        public void Deactivate_removes_the_saved_receipt()
        {
            var license = new LicenseService();
            // The signature does not matter here; the test only checks that deactivation deletes
            // the file and leaves IsPro false.
            SaveReceipt(license.MachineId, "00");
            license.DeactivateLocalLicense();
            Assert.False(File.Exists(LicenseFile));
            Assert.False(license.IsPro);
        }

        [Fact]
        public void Saved_receipt_with_a_wrong_signature_or_machine_is_not_loaded_as_pro()
        {
            string machineId = new LicenseService().MachineId;
            // A receipt for this machine whose signature does not verify must not load as Pro; the
            // second receipt names another MachineId, and no licence may load at all.
            SaveReceipt(machineId, "0123456789ABCDEF");
            Assert.False(new LicenseService().IsPro);
            SaveReceipt("HWID-OTHERMACHINE0", "0123456789ABCDEF");
            Assert.Null(new LicenseService().ActiveLicense);
        }

        [Fact]
        public async Task Update_check_reports_the_newest_release_from_the_server()
        {
            string url = StartServer();
            // The expected notes and date are read from the same release file the server serves,
            // so the test follows whatever that file holds.
            var (ok, update, message) = await new LicenseService { ServerBaseUrl = url }.CheckForUpdatesAsync();
            Assert.True(ok, message);
            Assert.Equal("Latest version on server: v1.4.0", message);
            Assert.Equal(File.ReadAllText(Path.Combine(Stubs, "releases", "1.4.0.txt")).Trim(), update!.ReleaseNotes);
            // PublishedAt is compared with the file's last write time in local time, formatted
            // yyyy-MM-dd.
            Assert.Equal(File.GetLastWriteTime(Path.Combine(Stubs, "releases", "1.4.0.txt")).ToString("yyyy-MM-dd"), update.PublishedAt);
            Assert.Equal(url + "/downloads/1.4.0.txt", update.DownloadUrl);
        }

        [Fact]
        public async Task Update_check_says_it_could_not_connect_when_no_server_answers()
        {
            var (ok, update, message) = await new LicenseService { ServerBaseUrl = $"http://127.0.0.1:{FreePort()}" }.CheckForUpdatesAsync();
            Assert.False(ok);
            Assert.Null(update);
            Assert.StartsWith("Could not connect to Update Server", message);
        }
    }
}
