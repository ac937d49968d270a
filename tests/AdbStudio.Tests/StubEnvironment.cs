using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

// The stand-ins share process-wide environment variables, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AdbStudio.Tests
{
    // Puts stubs/ first on PATH and gives each test a fresh copy of the seed devices
    public static class StubEnvironment
    {
        public const string Phone = "29081FDH3000KQ";      // user build, adb root refused, su, launched on API 33
        public const string Board = "0A121JEC203456";      // userdebug build, adb root works, no su, launched on API 29

        public static readonly string RepoRoot = FindRepoRoot();
        public static readonly string Stubs = Path.Combine(RepoRoot, "stubs");

        static StubEnvironment()
        {
            Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        private static string FindRepoRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "AdbStudio.sln"))) dir = dir.Parent;
            return dir?.FullName ?? throw new InvalidOperationException("AdbStudio.sln not found above the test binaries");
        }

        public static string TempPath() => Path.Combine(Path.GetTempPath(), "adbstudio-test-" + Guid.NewGuid().ToString("N"));

        // A device home that does not exist yet, so the stand-in copies the seed into it
        public static string FreshDevices()
        {
            string home = TempPath();
            Environment.SetEnvironmentVariable("ADB_STUB_HOME", home);
            return home;
        }

        // Changes a seed device before a test, for a device that the seed does not hold
        public static void EditDevice(string serial, Action<JsonObject> edit)
        {
            string home = Environment.GetEnvironmentVariable("ADB_STUB_HOME")!;
            if (!Directory.Exists(home)) System.Diagnostics.Process.Start("adb", "devices")!.WaitForExit(); // the stand-in seeds the folder
            string file = Path.Combine(home, serial, "device.json");
            var state = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
            edit(state);
            File.WriteAllText(file, state.ToJsonString());
        }

        // An APK as the stand-in reads it: a zip holding a plain-text AndroidManifest.xml
        public static string MakeApk(string package, int versionCode, params string[] permissions)
        {
            string path = TempPath() + ".apk";
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            using var writer = new StreamWriter(zip.CreateEntry("AndroidManifest.xml").Open());
            writer.Write($"<manifest xmlns:android=\"http://schemas.android.com/apk/res/android\" package=\"{package}\" android:versionCode=\"{versionCode}\">" +
                         string.Concat(permissions.Select(p => $"<uses-permission android:name=\"{p}\"/>")) + "</manifest>");
            return path;
        }
    }
}
