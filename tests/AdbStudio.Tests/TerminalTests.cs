/*
 * Tests the terminal's adb mode, the interactive shell and scrcpy launching through AdbService,
 * reading output only through the TerminalOutputReceived event. Output is appended to a shared
 * StringBuilder under a lock, because the event may fire off the test's thread while the test
 * reads the buffer. WaitForTerminal polls the buffer for expected text. Dispose stops any shell or
 * scrcpy left running, so no process outlives the test.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using AdbStudio.Services;
using Xunit;
using static AdbStudio.Tests.StubEnvironment;

namespace AdbStudio.Tests
{
    // Terminal (ADB command mode and the interactive shell) and Remote Control through scrcpy
    public class TerminalTests : IDisposable
    {
        private readonly AdbService _adb = new();
        private readonly StringBuilder _terminal = new();

        public TerminalTests()
        {
            FreshDevices();
            // The handler is attached before any command, so the first echo is captured.
            _adb.TerminalOutputReceived += text => { lock (_terminal) _terminal.Append(text); };
        }

        public void Dispose()
        {
            _adb.StopInteractiveShell();
            _adb.StopScrcpy();
        }

        private async Task WaitForTerminal(string expected)
        {
            // This polls up to 100 times every 50 ms, about five seconds, then asserts once more,
            // so a timeout fails and shows the captured text.
            for (int i = 0; i < 100; i++)
            {
                lock (_terminal) if (_terminal.ToString().Contains(expected)) return;
                await Task.Delay(50);
            }
            lock (_terminal) Assert.Contains(expected, _terminal.ToString());
        }

        [Fact]
        public async Task Typed_adb_command_echoes_and_shows_the_device_answer()
        {
            await _adb.SendTerminalInputAsync("adb shell getprop ro.product.model", Phone, isShell: false);
            // The command is echoed with '> ', adb and -s with the serial, then the answer
            // follows; the buffer is read without waiting, so the output must have arrived by the
            // time SendTerminalInputAsync returns.
            Assert.Equal($"> adb -s {Phone} shell getprop ro.product.model{Environment.NewLine}Pixel 7{Environment.NewLine}", _terminal.ToString());
        }

        [Fact]
        public async Task Command_for_a_device_that_is_not_attached_shows_adb_error()
        {
            await _adb.SendTerminalInputAsync("shell id", "NOSUCHDEVICE", isShell: false);
            Assert.Contains("device 'NOSUCHDEVICE' not found", _terminal.ToString());
        }

        [Fact]
        public async Task Interactive_shell_answers_commands_in_turn_until_stopped()
        {
            // The shell stays open across inputs, and each answer is awaited by polling before the
            // next is sent.
            Assert.True(_adb.StartInteractiveShell(Board));
            await _adb.SendTerminalInputAsync("getprop ro.product.device", Board, isShell: true);
            await WaitForTerminal("sunfish");
            await _adb.SendTerminalInputAsync("id", Board, isShell: true);
            await WaitForTerminal("uid=2000(shell)");
            Assert.True(_adb.IsInteractiveShellRunning);
            _adb.StopInteractiveShell();
            Assert.False(_adb.IsInteractiveShellRunning);
        }

        [Fact]
        public async Task Interactive_shell_runs_as_root_through_su_when_root_uses_su()
        {
            // After su-based root on Phone, shell input must run as root even though
            // StartInteractiveShell is not called here.
            await _adb.EnableRootAsync(Phone);
            await _adb.SendTerminalInputAsync("id", Phone, isShell: true);
            await WaitForTerminal("uid=0(root)");
        }

        [Fact]
        public async Task Remote_control_starts_scrcpy_with_the_chosen_options_and_stops_it()
        {
            string record = TempPath() + ".mp4";
            // A resolution of 0 adds no size flag, while 16 and 60 become the bit rate and max
            // fps; false options, here always-on-top, add nothing.
            var (ok, message) = _adb.LaunchScrcpy(Phone, 0, 16, 60, stayAwake: true, turnScreenOff: true, alwaysOnTop: false,
                borderless: true, noAudio: true, recordPath: record);
            Assert.True(ok, message);
            Assert.Equal($"scrcpy --serial={Phone} --video-bit-rate=16M --max-fps=60 --stay-awake --turn-screen-off --window-borderless --no-audio --record=\"{record}\"", message);
            Assert.True(File.Exists(record));
            _adb.StopScrcpy();
            // The size is read after stopping and again 300 ms later; an unchanged size shows the
            // recording really stopped.
            long size = new FileInfo(record).Length;
            await Task.Delay(300);
            Assert.Equal(size, new FileInfo(record).Length);
        }

        [Fact]
        public void External_cmd_that_cannot_start_says_so_in_the_terminal()
        {
            if (OperatingSystem.IsWindows()) return; // there it opens a real cmd.exe window
            _adb.OpenExternalCmdTerminal();
            // Elsewhere cmd.exe cannot start, and the failure must appear as terminal text rather
            // than as an exception.
            Assert.StartsWith("Could not open cmd.exe", _terminal.ToString());
        }

        [Fact]
        public void Remote_control_for_a_missing_device_fails_with_scrcpy_reason()
        {
            // For a missing device, scrcpy's own error is passed back in the message.
            var (ok, message) = _adb.LaunchScrcpy("NOSUCHDEVICE", 1280, 8, 30, true, false, false, false, false, null);
            Assert.False(ok);
            Assert.Contains("Could not find any ADB device", message);
        }
    }
}
