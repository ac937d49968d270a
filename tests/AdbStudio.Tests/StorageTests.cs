/*
 * Tests AdbService's storage browser, usage line, file transfer and screen capture, mostly on
 * Phone. Each test gets fresh seed devices and its own local temporary folder for pulled files,
 * screenshots and recordings. Names reduces a Phone listing to entry names for short comparisons.
 * Changes made by push, new folder, rename and delete are checked by listing the folder again.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AdbStudio.Services;
using Xunit;
using static AdbStudio.Tests.StubEnvironment;

namespace AdbStudio.Tests
{
    // Storage browser, screenshots and screen recording
    public class StorageTests
    {
        private readonly AdbService _adb = new();
        /// <summary>
        /// A unique local folder per test, created in the constructor before any pull or screenshot
        /// writes into it.
        /// </summary>
        private readonly string _local = TempPath();

        public StorageTests()
        {
            FreshDevices();
            Directory.CreateDirectory(_local);
        }

        /// <summary>
        /// This lists Phone only and keeps the order ListDirectoryAsync returns.
        /// </summary>
        private async Task<string[]> Names(string path) => (await _adb.ListDirectoryAsync(Phone, path)).Select(i => i.Name).ToArray();

        [Fact]
        public async Task Listing_puts_folders_first_and_joins_full_paths()
        {
            // The trailing slash must not double up, so the one entry's FullPath joins folder and
            // name with a single slash.
            var items = await _adb.ListDirectoryAsync(Phone, "/sdcard/Download/");
            Assert.Equal("/sdcard/Download/boarding-pass.txt", Assert.Single(items).FullPath);
            // At the root, every entry is a folder and '/' plus 'sdcard' gives '/sdcard', not
            // '//sdcard'.
            var root = await _adb.ListDirectoryAsync(Phone, "/");
            Assert.All(root, i => Assert.True(i.IsDirectory));
            Assert.Contains(root, i => i.FullPath == "/sdcard");
            // After pushing one file, the expected order shows folders first in name order,
            // followed by the file.
            await _adb.PushPathAsync(Phone, Path.Combine(Stubs, "server.py"), "/sdcard");
            Assert.Equal(new[] { "DCIM", "Documents", "Download", "Music", "server.py" }, await Names("/sdcard"));
        }

        [Fact]
        public async Task Missing_folder_lists_nothing_and_data_needs_root()
        {
            // A missing folder gives an empty list rather than an error; on Board, /data also
            // lists as empty until adb root is on.
            Assert.Empty(await _adb.ListDirectoryAsync(Phone, "/sdcard/nope"));
            Assert.Empty(await _adb.ListDirectoryAsync(Board, "/data"));
            await _adb.EnableRootAsync(Board);
            Assert.Equal(new[] { "data", "local" }, (await _adb.ListDirectoryAsync(Board, "/data")).Select(i => i.Name));
        }

        [Fact]
        public async Task Usage_line_gives_size_used_free_and_percent_or_says_unavailable()
        {
            // The used and free values are not fixed, so only the form is matched, along with the
            // 128G total.
            Assert.Matches(@"^Storage: \S+ used of 128G, \S+ free \(\d+% used\)$", await _adb.GetStorageUsageSummaryAsync(Phone, "/sdcard"));
            // An unknown path gives the fixed "unavailable" text, naming that path.
            Assert.Equal("Storage usage unavailable for /nope", await _adb.GetStorageUsageSummaryAsync(Phone, "/nope"));
        }

        [Fact]
        public async Task Pull_copies_a_device_file_to_the_pc()
        {
            string dest = Path.Combine(_local, "notes.txt");
            var (ok, message) = await _adb.PullPathAsync(Phone, "/sdcard/Documents/notes.txt", dest);
            Assert.True(ok);
            Assert.Contains("1 file pulled", message);
            // The pulled file must match the seed exactly, trailing newline included; pulling a
            // missing file must then fail.
            Assert.Equal("buy milk\ncall the garage\n", File.ReadAllText(dest));
            Assert.False((await _adb.PullPathAsync(Phone, "/sdcard/none.txt", dest)).Success);
        }

        [Fact]
        public async Task Push_copies_a_pc_file_into_the_current_folder()
        {
            // The space in the file name checks that the path reaches the device unchanged.
            string file = Path.Combine(_local, "photo list.txt");
            File.WriteAllText(file, "one\ntwo\n");
            var (ok, message) = await _adb.PushPathAsync(Phone, file, "/sdcard/Download");
            Assert.True(ok, message);
            Assert.Contains("photo list.txt", await Names("/sdcard/Download"));
        }

        [Fact]
        public async Task New_folder_rename_and_delete_change_the_device()
        {
            // The new folder has a space and the rename target an apostrophe, and both names must
            // arrive on the device unchanged.
            Assert.True((await _adb.CreateRemoteDirectoryAsync(Phone, "/sdcard/Trip 2024")).Success);
            Assert.Contains("Trip 2024", await Names("/sdcard"));
            Assert.True((await _adb.RenameRemotePathAsync(Phone, "/sdcard/Trip 2024", "/sdcard/Trip's album")).Success);
            Assert.Equal(new[] { "DCIM", "Documents", "Download", "Music", "Trip's album" }, await Names("/sdcard"));
            Assert.True((await _adb.DeleteRemotePathAsync(Phone, "/sdcard/Trip's album")).Success);
            Assert.DoesNotContain("Trip's album", await Names("/sdcard"));
        }

        [Fact]
        public async Task Rename_and_delete_report_the_device_error()
        {
            var (renamed, renameMessage) = await _adb.RenameRemotePathAsync(Phone, "/sdcard/none", "/sdcard/other");
            Assert.False(renamed);
            Assert.Contains("No such file or directory", renameMessage);
            // /data/local exists but the shell is not root here, so the device's Permission denied
            // text must come back.
            var (deleted, deleteMessage) = await _adb.DeleteRemotePathAsync(Phone, "/data/local");
            Assert.False(deleted);
            Assert.Contains("Permission denied", deleteMessage);
        }

        [Fact]
        public async Task Screenshot_saves_a_png_of_the_screen_size()
        {
            string file = Path.Combine(_local, "shot.png");
            Assert.True((await _adb.TakeScreenshotAsync(Phone, file)).Success);
            byte[] png = File.ReadAllBytes(file);
            // A PNG starts with 0x89 then "PNG"; bytes 16 to 24 hold the IHDR width and height as
            // big-endian 32-bit values.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
            Assert.Equal(new byte[] { 0, 0, 0x04, 0x38, 0, 0, 0x09, 0x60 }, png[16..24]); // 1080 x 2400
        }

        [Fact]
        public async Task Recording_runs_until_stopped_and_is_pulled_then_removed_from_the_device()
        {
            // Recording keeps running after the call returns, until
            // StopAndPullScreenRecordingAsync ends it; the 500 ms delay gives it time to write
            // data.
            Assert.True(_adb.StartScreenRecording(Phone, "/sdcard/adbstudio_record.mp4"));
            await Task.Delay(500);
            string file = Path.Combine(_local, "rec.mp4");
            var (ok, message) = await _adb.StopAndPullScreenRecordingAsync(Phone, file, "/sdcard/adbstudio_record.mp4");
            Assert.True(ok, message);
            // More than 1 KB shows recorded data was pulled, and the file must then be gone from
            // /sdcard.
            Assert.True(new FileInfo(file).Length > 1024);
            Assert.DoesNotContain("adbstudio_record.mp4", await Names("/sdcard"));
        }
    }
}
