/*
 * Checks AdbService's package management on Phone: the package list and its flags, enable and
 * disable, uninstall, clearing data, APK installs and permissions. Each test starts on fresh seed
 * devices. Installs use zip files built by MakeApk, each holding a plain-text manifest with the
 * package name, version code and requested permissions. Each change is checked by reading the
 * state back with GetPackagesAsync, ListDirectoryAsync or GetPackagePermissionsAsync, not only by
 * the flag the call returns.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AdbStudio.Services;
using Xunit;
using static AdbStudio.Tests.StubEnvironment;

namespace AdbStudio.Tests
{
    // Package list, enable/disable, uninstall, clear data, APK installs and permissions
    public class PackageTests
    {
        /// <summary>
        /// The seed notes app requests both permissions; CAMERA starts granted and READ_CONTACTS
        /// does not.
        /// </summary>
        private const string Camera = "android.permission.CAMERA";
        private const string Contacts = "android.permission.READ_CONTACTS";
        private readonly AdbService _adb = new();

        public PackageTests() => FreshDevices();

        [Fact]
        public async Task Package_list_has_apk_paths_and_system_user_disabled_flags()
        {
            var packages = await _adb.GetPackagesAsync(Phone);
            // Comparing the list with its own ordinal-sorted copy checks the ordering without
            // fixing which packages exist.
            Assert.Equal(packages.Select(p => p.PackageName).OrderBy(n => n, System.StringComparer.Ordinal), packages.Select(p => p.PackageName));
            var youtube = packages.Single(p => p.PackageName == "com.google.android.youtube");
            Assert.True(youtube.IsSystem);
            // youtube is seeded as a disabled system app and notes as an enabled user app, so each
            // flag is checked both ways.
            Assert.False(youtube.IsEnabled);
            var notes = packages.Single(p => p.PackageName == "org.example.notes");
            Assert.False(notes.IsSystem);
            Assert.True(notes.IsEnabled);
            // ApkPath must be the full path from the device, with its generated folder names kept
            // whole.
            Assert.Equal("/data/app/~~p0LkA3vZ7Qe1/org.example.notes-Jd9x2Wc/base.apk", notes.ApkPath);
        }

        [Fact]
        public async Task Disable_then_enable_changes_the_device()
        {
            // The state is read back from a fresh listing, so the device itself must have changed,
            // not just the return value.
            Assert.True((await _adb.SetPackageEnabledAsync(Phone, "org.example.notes", false)).Success);
            Assert.False((await _adb.GetPackagesAsync(Phone)).Single(p => p.PackageName == "org.example.notes").IsEnabled);
            var (ok, message) = await _adb.SetPackageEnabledAsync(Phone, "org.example.notes", true);
            Assert.True(ok);
            Assert.Contains("new state: enabled", message);
            Assert.True((await _adb.GetPackagesAsync(Phone)).Single(p => p.PackageName == "org.example.notes").IsEnabled);
        }

        [Fact]
        public async Task Uninstall_removes_the_package_and_a_second_uninstall_fails()
        {
            // The first uninstall keeps data; the second, with keepData false, must fail because
            // the package is already gone.
            Assert.True((await _adb.UninstallPackageAsync(Phone, "org.example.notes", keepData: true)).Success);
            Assert.DoesNotContain("org.example.notes", (await _adb.GetPackagesAsync(Phone)).Select(p => p.PackageName));
            var (ok, message) = await _adb.UninstallPackageAsync(Phone, "org.example.notes", keepData: false);
            Assert.False(ok);
            Assert.Contains("not installed", message);
        }

        [Fact]
        public async Task Clear_data_empties_the_app_data_and_fails_for_an_unknown_package()
        {
            // Listing /data/data needs root, which Phone gets through su; without it the listing
            // would be empty and the later emptiness check would prove nothing.
            await _adb.EnableRootAsync(Phone);
            Assert.NotEmpty(await _adb.ListDirectoryAsync(Phone, "/data/data/org.example.notes"));
            Assert.True((await _adb.ClearPackageDataAsync(Phone, "org.example.notes")).Success);
            Assert.Empty(await _adb.ListDirectoryAsync(Phone, "/data/data/org.example.notes"));
            // Clearing a package that is not installed must report failure.
            Assert.False((await _adb.ClearPackageDataAsync(Phone, "org.example.missing")).Success);
        }

        [Fact]
        public async Task Install_with_grant_all_adds_the_package_with_its_permissions_granted()
        {
            // This builds version 3 requesting two permissions; with grantPermissions set, every
            // requested permission must then read as granted.
            string apk = MakeApk("org.example.scanner", 3, "android.permission.INTERNET", Camera);
            var (ok, message) = await _adb.InstallApkAsync(Phone, apk, allowDowngrade: false, grantPermissions: true);
            Assert.True(ok, message);
            var installed = (await _adb.GetPackagesAsync(Phone)).Single(p => p.PackageName == "org.example.scanner");
            Assert.False(installed.IsSystem);
            Assert.All(await _adb.GetPackagePermissionsAsync(Phone, "org.example.scanner"), p => Assert.True(p.IsGranted));
        }

        [Fact]
        public async Task Install_refuses_a_file_that_is_not_an_apk()
        {
            // The file has an .apk name but plain text content, so it is no zip and parsing fails
            // on the device side.
            string notApk = TempPath() + ".apk";
            File.WriteAllText(notApk, "plain text");
            var (ok, message) = await _adb.InstallApkAsync(Phone, notApk, false, false);
            Assert.False(ok);
            // The message must begin with the device's own Failure line.
            Assert.StartsWith("Failure [INSTALL_PARSE_FAILED_NOT_APK", message);
        }

        [Fact]
        public async Task Install_of_a_lower_version_needs_allow_downgrade()
        {
            // Version 11 is below the installed notes version, so a plain install fails with a
            // downgrade error, and the same file then succeeds once allowDowngrade is set.
            string older = MakeApk("org.example.notes", 11);
            var (ok, message) = await _adb.InstallApkAsync(Phone, older, allowDowngrade: false, grantPermissions: false);
            Assert.False(ok);
            Assert.Contains("INSTALL_FAILED_VERSION_DOWNGRADE", message);
            Assert.True((await _adb.InstallApkAsync(Phone, older, allowDowngrade: true, grantPermissions: false)).Success);
        }

        [Fact]
        public async Task Permissions_tab_lists_requested_permissions_with_install_and_runtime_grants()
        {
            var perms = await _adb.GetPackagePermissionsAsync(Phone, "org.example.notes");
            // Permissions come back in the order they were requested; IsGranted covers both
            // install-time grants such as INTERNET and runtime grants such as CAMERA.
            Assert.Equal(new[] { "android.permission.INTERNET", Camera, Contacts }, perms.Select(p => p.Name));
            Assert.Equal(new[] { true, true, false }, perms.Select(p => p.IsGranted));
        }

        [Fact]
        public async Task Grant_then_revoke_changes_the_permission_on_the_device()
        {
            // READ_CONTACTS starts ungranted, so granting and then revoking walks it through both
            // states, each read back from the device.
            Assert.True((await _adb.SetPermissionAsync(Phone, "org.example.notes", Contacts, true)).Success);
            Assert.True((await _adb.GetPackagePermissionsAsync(Phone, "org.example.notes")).Single(p => p.Name == Contacts).IsGranted);
            Assert.True((await _adb.SetPermissionAsync(Phone, "org.example.notes", Contacts, false)).Success);
            Assert.False((await _adb.GetPackagePermissionsAsync(Phone, "org.example.notes")).Single(p => p.Name == Contacts).IsGranted);
        }

        [Fact]
        public async Task Grant_of_a_permission_never_requested_fails_with_the_device_error()
        {
            // SEND_SMS is not in the notes manifest, and the device's error text must reach the
            // returned message.
            var (ok, message) = await _adb.SetPermissionAsync(Phone, "org.example.notes", "android.permission.SEND_SMS", true);
            Assert.False(ok);
            Assert.Contains("has not requested permission android.permission.SEND_SMS", message);
        }
    }
}
