/*
 * Covers the root profile scan and the fastboot flow in AdbService with the two seed devices,
 * which differ in build type, bootloader state and existing root. The scan reads a running device
 * over adb. The fastboot test moves Board into the bootloader with UnlockBootloaderAsync and back
 * with FastbootRebootAsync, so Board leaves the adb device list and appears in the fastboot
 * status, then returns. Devices are seeded afresh for each test, so an unlock does not carry over.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AdbStudio.Services;
using Xunit;
using static AdbStudio.Tests.StubEnvironment;

namespace AdbStudio.Tests
{
    // Root Advisor and the fastboot actions
    public class RootAdvisorTests
    {
        private readonly AdbService _adb = new();

        public RootAdvisorTests() => FreshDevices();

        [Fact]
        public async Task Scan_builds_each_device_profile_with_its_own_target_image()
        {
            // Each device must get its own target image, init_boot for Phone and boot.img for
            // Board; their launch API levels differ, as the StubEnvironment notes show.
            var phone = await _adb.AnalyzeDeviceRootProfileAsync(Phone);
            Assert.Equal(("Google", "Pixel 7", "panther", "UQ1A.240205.002"), (phone.Manufacturer, phone.Model, phone.DeviceCodename, phone.BuildId));
            Assert.Equal(("14", "34", "2024-02-05"), (phone.AndroidVersion, phone.SdkVersion, phone.SecurityPatch));
            Assert.StartsWith("5.10.157-android13", phone.KernelVersion);
            Assert.StartsWith("Unlocked", phone.BootloaderLockState);
            Assert.StartsWith("Yes", phone.OemUnlockAllowed);
            Assert.StartsWith("init_boot", phone.RecommendedTargetImage);
            Assert.Equal("Rooted: su binary at /system/bin/su, Magisk app installed", phone.ExistingRootStatus);
            Assert.Contains("Flash Patched Image to the 'init_boot' partition", phone.DetailedGuideText);
            // The forum search is built from manufacturer, model and codename joined with plus
            // signs.
            Assert.Equal("https://www.google.com/search?q=site:xdaforums.com+Google+Pixel+7+panther+root+magisk+guide", phone.XdaSearchUrl);
            // The build ID goes into the firmware search so that it looks for the exact stock
            // image.
            Assert.Contains("+UQ1A.240205.002+stock+firmware+init_boot.img+download", phone.FirmwareSearchUrl);

            var board = await _adb.AnalyzeDeviceRootProfileAsync(Board);
            Assert.StartsWith("boot.img", board.RecommendedTargetImage);
            Assert.StartsWith("Locked (verified boot: green)", board.BootloaderLockState);
            Assert.StartsWith("No", board.OemUnlockAllowed);
            Assert.StartsWith("Not rooted", board.ExistingRootStatus);
            Assert.Contains("extract boot.img", board.DetailedGuideText);
        }

        [Fact]
        public async Task Fastboot_sequence_unlocks_flashes_and_reboots_the_device()
        {
            // OEM unlocking is switched on first, as in Developer Options
            await _adb.EnableRootAsync(Board);
            // The property is set while root is on, and root is dropped again right after, so the
            // rest of the test runs as the normal shell.
            await _adb.RunAdbAsync("shell setprop sys.oem_unlock_allowed 1", Board);
            await _adb.DisableRootAsync(Board);
            // Board is still under adb here, so no fastboot device is found yet.
            Assert.False((await _adb.GetFastbootStatusSummaryAsync()).Found);

            // The unlock is sent with an empty code; afterwards Board must be gone from the adb
            // list and show up in fastboot.
            var (unlocked, unlockMessage) = await _adb.UnlockBootloaderAsync(Board, "");
            Assert.True(unlocked, unlockMessage);
            Assert.DoesNotContain(Board, (await _adb.GetDevicesAsync()).Select(d => d.Serial));
            var (found, status) = await _adb.GetFastbootStatusSummaryAsync();
            Assert.True(found);
            // The summary is three lines joined with \n: serial, product and unlock state.
            Assert.Equal($"Fastboot device: {Board}\nProduct: sunfish\nUnlocked: yes", status);

            // The unlock data must come back as a '(bootloader)' line with 16 uppercase hex
            // digits.
            Assert.Matches(@"\(bootloader\) [0-9A-F]{16}", await _adb.GetOemUnlockDataAsync());

            string image = TempPath() + ".img";
            File.WriteAllText(image, "patched boot image");
            // Flashing "boot" must report writing to boot_a, the slot-suffixed partition.
            var (flashed, flashMessage) = await _adb.FlashFastbootImageAsync("boot", image);
            Assert.True(flashed, flashMessage);
            Assert.Contains("Writing 'boot_a'", flashMessage);

            // Rebooting brings Board back under adb, and the profile scan then shows the unlock
            // was kept.
            Assert.True((await _adb.FastbootRebootAsync()).Success);
            Assert.Contains(Board, (await _adb.GetDevicesAsync()).Select(d => d.Serial));
            Assert.StartsWith("Unlocked", (await _adb.AnalyzeDeviceRootProfileAsync(Board)).BootloaderLockState);
        }

        [Fact]
        public async Task Locked_device_refuses_unlock_while_oem_unlocking_is_off_and_refuses_flashing()
        {
            // Board starts locked with OEM unlocking off, so the unlock is refused even with a
            // code, and flashing is refused while locked.
            var (unlocked, message) = await _adb.UnlockBootloaderAsync(Board, "ABCD1234");
            Assert.False(unlocked);
            Assert.Contains("Flashing Unlock is not allowed", message);

            string image = TempPath() + ".img";
            File.WriteAllText(image, "patched boot image");
            var (flashed, flashMessage) = await _adb.FlashFastbootImageAsync("boot", image);
            Assert.False(flashed);
            Assert.Contains("Flashing is not allowed in Lock State", flashMessage);
        }

        [Fact]
        public async Task Fastboot_actions_without_a_fastboot_device_say_how_to_get_there()
        {
            // With no device in fastboot, the failure message points the user to Reboot to
            // Bootloader.
            var (ok, message) = await _adb.FastbootRebootAsync();
            Assert.False(ok);
            Assert.Contains("Reboot to Bootloader", message);
        }
    }
}
