/*
 * Exercises AdbService against the stub adb that StubEnvironment puts first on PATH. It covers
 * device listing, getprop-based details, the two root routes and the raw command lines the UI
 * sends. xUnit builds a new class instance for every test, so each test gets its own AdbService.
 * The constructor points ADB_STUB_HOME at a folder that does not exist yet, so a reboot or root
 * change made in one test is seeded afresh for the next.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AdbStudio.Services;
using Xunit;
using static AdbStudio.Tests.StubEnvironment;

namespace AdbStudio.Tests
{
    // Refresh, device details, Try Root / Toggle Root and the commands MainWindow sends through RunAdbAsync
    public class DeviceTests
    {
        private readonly AdbService _adb = new();

        public DeviceTests() => FreshDevices();

        [Fact]
        public async Task Refresh_lists_the_attached_devices()
        {
            var devices = await _adb.GetDevicesAsync();
            // Serials are sorted before comparing, so only the set of attached devices is checked
            // and not the listing order; Board sorts first because its serial begins with '0'.
            Assert.Equal(new[] { Board, Phone }, devices.Select(d => d.Serial).OrderBy(s => s));
            Assert.Equal("Pixel_7", devices.Single(d => d.Serial == Phone).Model);
        }

        [Fact]
        public async Task Refresh_finds_no_device_in_an_empty_device_folder()
        {
            // Creating the folder first gives the stub an existing but empty home, so it copies no
            // seed devices in and the listing comes back empty.
            Directory.CreateDirectory(FreshDevices());
            Assert.Empty(await _adb.GetDevicesAsync());
        }

        [Fact]
        public async Task Refresh_leaves_out_a_device_rebooted_to_recovery()
        {
            // A device rebooted into recovery no longer appears in the attached list, so only
            // Phone remains.
            await _adb.RunAdbAsync("reboot recovery", Board);
            Assert.Equal(new[] { Phone }, (await _adb.GetDevicesAsync()).Select(d => d.Serial));
        }

        [Fact]
        public async Task Device_details_read_getprop_and_battery()
        {
            var props = await _adb.GetDevicePropertiesAsync(Phone);
            Assert.Equal("Pixel 7", props["ro.product.model"]);
            Assert.Equal("14", props["ro.build.version.release"]);
            Assert.Equal("34", props["ro.build.version.sdk"]);
            Assert.Equal("arm64-v8a", props["ro.product.cpu.abi"]);
            Assert.Equal("82%", props["battery.level"]);
        }

        [Fact]
        public async Task Try_Root_uses_adb_root_and_Toggle_Root_undoes_it()
        {
            // adb root works on Board, so it is the method reported and UseRoot turns on; the next
            // shell id must then run as uid 0.
            var (ok, method, _) = await _adb.EnableRootAsync(Board);
            Assert.True(ok);
            Assert.Equal("adb root", method);
            Assert.True(_adb.UseRoot);
            Assert.Contains("uid=0", (await _adb.RunAdbAsync("shell id", Board)).StdOut);

            // Undoing root clears UseRoot and the shell user goes back to uid 2000.
            await _adb.DisableRootAsync(Board);
            Assert.False(_adb.UseRoot);
            Assert.Contains("uid=2000", (await _adb.RunAdbAsync("shell id", Board)).StdOut);
        }

        [Fact]
        public async Task Try_Root_falls_back_to_su_and_device_commands_then_run_through_su()
        {
            // Before root, /data lists as empty on Phone; this is the baseline for the listing
            // after su is enabled.
            Assert.Empty(await _adb.ListDirectoryAsync(Phone, "/data"));
            var (ok, method, message) = await _adb.EnableRootAsync(Phone);
            Assert.True(ok);
            Assert.Equal("su", method);
            Assert.Contains("production builds", message);
            Assert.Contains("local", (await _adb.ListDirectoryAsync(Phone, "/data")).Select(i => i.Name));
        }

        [Fact]
        public async Task Try_Root_fails_with_both_reasons_when_neither_way_works()
        {
            // Setting su to null in Phone's device.json takes away su, and Phone already refuses
            // adb root, so both routes fail and the message must carry both device errors.
            EditDevice(Phone, d => d["su"] = null);
            var (ok, _, message) = await _adb.EnableRootAsync(Phone);
            Assert.False(ok);
            Assert.False(_adb.UseRoot);
            Assert.Contains("cannot run as root", message);
            Assert.Contains("su: inaccessible or not found", message);
        }

        [Fact]
        public async Task Keys_text_and_notifications_reach_the_device()
        {
            // The same command lines as HardwareKey_Click, SendTextToDevice_Click and ExpandNotifications_Click
            string escaped = "it's done".Replace(" ", "%s").Replace("'", "'\\''").Replace("\"", "\\\"");
            await _adb.RunAdbAsync("shell input keyevent KEYCODE_HOME", Phone);
            // Spaces become %s and each single quote becomes '\'' so the whole text fits in one
            // single-quoted shell argument, e.g. "it's done" becomes it'\''s%sdone; the log shows
            // the decoded text.
            await _adb.RunAdbAsync($"shell input text '{escaped}'", Phone);
            await _adb.RunAdbAsync("shell cmd statusbar expand-notifications", Phone);
            // -d dumps the log and exits, and -t 3 keeps the last three lines, one for each
            // command sent above.
            string log = (await _adb.RunAdbAsync("logcat -d -t 3", Phone)).StdOut;
            Assert.Contains("keyevent KEYCODE_HOME", log);
            Assert.Contains("text 'it's done'", log);
            Assert.Contains("notification shade expanded", log);
            // disconnect is sent without a serial, and only its exit code is checked.
            Assert.Equal(0, (await _adb.RunAdbAsync("disconnect")).ExitCode);
        }
    }
}
