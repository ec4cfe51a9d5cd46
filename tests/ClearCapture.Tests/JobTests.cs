/*
 * End-to-end tests of MainForm on a live X display, each through its own FormSession. A test sets
 * the options with Prepare, drives the form by button clicks, the global hotkey or the tray menu,
 * waits with Pump, and then checks labels, captured dialog captions and the files left in the
 * session folder. Helper programs are started as real processes. Tests that change the
 * process-wide PATH or PULSE_SERVER restore them in finally, which is sound only because test
 * parallelization is turned off in FormSession.cs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ClearCapture.Tests
{
    public class JobTests
    {
        [Fact]
        public void StartShowsScreenSavedFolderAndHotkey()
        {
            using (var session = new FormSession())
            {
                Assert.Equal("飞戈录屏", session.Form.Text);
                // In screen mode the first source is a display whose text contains Display 0.
                Assert.Contains("Display 0", session.Source.Items[0].ToString());
                Assert.True(session.Action.Enabled);
                Assert.Equal("原生画质 · Ctrl + Alt + F9 开始 / 停止", session.Notice.Text);
                Assert.Equal(session.Folder, session.OutputLabel.Text);
            }
        }

        [Fact]
        public void RelativeSavedFolderIsIgnored()
        {
            using (var session = new FormSession("relative/videos"))
            {
                // A relative stored folder is not used; the form falls back to a 飞戈录屏 folder under
                // the user's Videos folder.
                Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "飞戈录屏"), session.OutputLabel.Text);
            }
        }

        [Fact]
        public void WindowModeListsOtherProgramsWindowsWithEvenSize()
        {
            // A window from another process, with a known title and deliberately odd size 301x151.
            using (var other = Process.Start("xmessage", "-title capture-target -geometry 301x151 hello"))
            using (var session = new FormSession())
            {
                session.Mode.SelectedIndex = 1;
                Func<string[]> names = () => session.Source.Items.Cast<object>().Select(i => i.ToString()).ToArray();
                // Refresh is clicked on every poll, because the xmessage window can appear after
                // the process starts and the list only changes on refresh.
                Assert.True(session.Pump(() => { session.Find<Button>(b => b.Text == "刷新").PerformClick(); return names().Contains("capture-target"); }, 10));
                // The form's own window must not be offered as a source.
                Assert.DoesNotContain("飞戈录屏", names());
                session.Source.SelectedIndex = Array.IndexOf(names(), "capture-target");
                // Each odd dimension is shown rounded down to even: 301 × 151 becomes 300 × 150.
                Assert.Equal("300 × 150 · 原生像素", session.Resolution.Text);
                other.Kill();
            }
        }

        [Fact]
        public void RecordsScreenWithSoundToPlayableMp4()
        {
            using (var session = new FormSession())
            {
                session.Prepare(sound: true);
                Assert.True(session.RecordAndSave(session.Action.PerformClick, session.Action.PerformClick));
                string file = Assert.Single(session.Recordings());
                // The file name is the program name, the start date and time, then four hex
                // digits.
                Assert.Matches(@"/飞戈录屏_\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d_[0-9a-f]{4}\.mp4$", file);
                // Probe gives one codec,type line per stream in file order, so this asserts
                // exactly one h264 video stream followed by one aac audio stream.
                Assert.Equal(new[] { "h264,video", "aac,audio" }, Probe(file));
                Assert.Equal("准备就绪", session.State.Text);
            }
        }

        [Fact]
        public void CountdownCancelsOrStartsRecording()
        {
            using (var session = new FormSession())
            {
                session.Prepare(countdown: true);
                session.Action.PerformClick();
                // During the countdown the action button turns into a cancel button that shows the
                // seconds left.
                Assert.Equal("取消倒计时 · 3", session.Action.Text);
                // Waiting for 2 proves the countdown ticks down on the clock label before it is
                // cancelled.
                Assert.True(session.Pump(() => session.Clock.Text == "2", 3));
                session.Action.PerformClick();
                Assert.True(session.Pump(() => session.State.Text == "准备就绪", 3));
                Assert.Equal("00:00:00", session.Clock.Text);
                // Cancelling the countdown leaves no file, and the same session can still record.
                Assert.Empty(session.Recordings());
                // The countdown is still checked here, so recording begins about three seconds
                // after the click; the 30-second wait in Recording covers that.
                Assert.True(session.RecordAndSave(session.Action.PerformClick, session.Action.PerformClick));
            }
        }

        [Fact]
        public void HotkeyTogglesRecording()
        {
            using (var session = new FormSession())
            {
                session.Prepare();
                // xdotool sends the keys through the X server, so this tests the global hotkey
                // rather than a click.
                Action press = () => FormSession.Run("xdotool", "key ctrl+alt+F9");
                Assert.True(session.RecordAndSave(press, press));
                Assert.Single(session.Recordings());
            }
        }

        [Fact]
        public void TrayMenuStartsAndStops()
        {
            using (var session = new FormSession())
            {
                session.Prepare();
                // Reads the private field named tray by reflection, so renaming that field breaks
                // this test.
                var tray = (NotifyIcon)typeof(MainForm).GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(session.Form);
                Func<string, ToolStripItem> item = text => tray.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text);
                // Stop is disabled while idle and start is disabled while recording; after a save,
                // the reveal item is enabled.
                Assert.False(item("停止并保存").Enabled);
                Assert.True(session.RecordAndSave(item("开始录制").PerformClick, () =>
                {
                    Assert.False(item("开始录制").Enabled);
                    item("停止并保存").PerformClick();
                }));
                Assert.True(item("查看最近录屏").Enabled);
            }
        }

        [Fact]
        public void RevealSelectsLastRecordingOrOpensFolder()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            using (var session = new FormSession())
            {
                // An Explorer that notes what it is asked, ahead of the stand-in on PATH.
                string bin = Directory.CreateDirectory(Path.Combine(session.Root, "bin")).FullName;
                string log = Path.Combine(session.Root, "explorer.log");
                // The script appends its arguments as one line per call, so the log holds one line
                // per reveal.
                File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\necho \"$@\" >> '" + log + "'\n");
                FormSession.Run("chmod", "+x " + bin + "/explorer.exe");
                // Putting the new folder first makes this script the explorer.exe that is found
                // first.
                Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
                try
                {
                    session.Prepare();
                    var reveal = session.Find<Button>(b => b.Text == "查看录屏");
                    Assert.False(reveal.Enabled);
                    Assert.True(session.RecordAndSave(session.Action.PerformClick, session.Action.PerformClick));
                    string file = Assert.Single(session.Recordings());
                    // The first reveal runs while the file exists; the second runs after it is
                    // deleted, so it can only open the folder.
                    reveal.PerformClick();
                    File.Delete(file);
                    reveal.PerformClick();
                    // The script runs as a separate process, so its log lines are awaited rather
                    // than read at once.
                    Assert.True(session.Pump(() => File.Exists(log) && File.ReadAllLines(log).Length == 2, 5));
                    Assert.Equal(new[] { "/select," + file, session.Folder }, File.ReadAllLines(log));
                }
                finally
                {
                    Environment.SetEnvironmentVariable("PATH", path);
                }
            }
        }

        [Fact]
        public void UnwritableFolderIsReportedAndFormStaysIdle()
        {
            // A plain file here means no folder can be created beneath it, so the saved folder
            // cannot be written.
            string blocker = Path.Combine(Path.GetTempPath(), "clearcapture-file-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(blocker, "");
            try
            {
                using (var session = new FormSession(Path.Combine(blocker, "videos")))
                {
                    session.Prepare();
                    session.Action.PerformClick();
                    // The dialog is already listed when PerformClick returns, because a modal
                    // dialog runs its own message loop in which the dismiss timer fires.
                    Assert.Equal(new[] { "飞戈录屏" }, session.Dialogs);
                    Assert.Equal("准备就绪", session.State.Text);
                    Assert.Equal("开始录制", session.Action.Text);
                }
            }
            finally
            {
                File.Delete(blocker);
            }
        }

        [Fact]
        public void RecorderFailureShowsDialogAndReturnsToIdle()
        {
            // With no sound server to reach, ffmpeg cannot open the computer's sound and fails.
            Environment.SetEnvironmentVariable("PULSE_SERVER", "unix:/nonexistent");
            try
            {
                using (var session = new FormSession())
                {
                    session.Prepare(sound: true);
                    session.Action.PerformClick();
                    Assert.True(session.Pump(() => session.Dialogs.Count == 1, 30));
                    Assert.Equal("录制未完成，请检查设置后重试。", session.Notice.Text);
                    Assert.Equal("开始录制", session.Action.Text);
                }
            }
            finally
            {
                // Setting null removes the variable, so later sessions reach the sound server
                // again.
                Environment.SetEnvironmentVariable("PULSE_SERVER", null);
            }
        }

        [Fact]
        public void ClosingWhileRecordingSavesThenCloses()
        {
            using (var session = new FormSession())
            {
                session.Prepare();
                session.Action.PerformClick();
                Assert.True(session.Recording());
                session.Form.Close();
                // Closing while recording does not dispose the form at once; it stays open until
                // the save ends and then goes away.
                Assert.False(session.Form.IsDisposed);
                Assert.True(session.Pump(() => session.Form.IsDisposed, 30));
                // A single non-empty file shows the recording was saved before the form closed.
                Assert.True(new FileInfo(Assert.Single(session.Recordings())).Length > 0);
            }
        }

        private static string[] Probe(string file)
        {
            // csv=p=0 prints only the field values, codec then type, with no section names. The
            // path is quoted because it may contain spaces.
            var info = new ProcessStartInfo("ffprobe", "-v error -show_entries stream=codec_name,codec_type -of csv=p=0 \"" + file + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(info))
            {
                // All output is read before the process is disposed; its exit code is not checked.
                return process.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }
    }
}
