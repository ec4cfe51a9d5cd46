/*
 * Drives a real MainForm in-process for the tests. The constructor points XDG_DATA_HOME at a fresh
 * temp root and writes the save-folder preference there. It starts a timer that closes any modal
 * form and keeps its caption, then builds and shows the form and finds its controls by the texts
 * they show when idle. Pump is the wait loop every check uses: it polls a condition while posting
 * an empty BeginInvoke and calling DoEvents, so timers and events keep running. Dispose closes the
 * form, waits for it to go, and deletes the temp root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Windows Forms under Mono crashes the test host when tests run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClearCapture.Tests
{
    /// <summary>
    /// One MainForm, shown as Program shows it, with its own settings and save folder. Modal
    /// dialogs that it opens are closed and their captions kept in Dialogs.
    /// </summary>
    internal sealed class FormSession : IDisposable
    {
        /// <summary>
        /// A new Guid per session keeps each session's settings and recordings apart, and Dispose
        /// deletes the whole tree.
        /// </summary>
        internal readonly string Root = Path.Combine(Path.GetTempPath(), "clearcapture-" + Guid.NewGuid().ToString("N"));
        internal readonly string Folder;
        internal readonly MainForm Form;
        internal readonly List<string> Dialogs = new List<string>();
        internal readonly Button Action;
        internal readonly Label State;
        internal readonly Label Clock;
        internal readonly Label Notice;
        internal readonly Label OutputLabel;
        internal readonly Label Resolution;
        private readonly System.Windows.Forms.Timer dismiss = new System.Windows.Forms.Timer { Interval = 200 };

        /// <summary>
        /// savedFolder lets a test store a relative or unwritable folder as the preference; null
        /// stores this session's own Folder.
        /// </summary>
        internal FormSession(string savedFolder = null)
        {
            Folder = Path.Combine(Root, "videos");
            // Mono takes LocalApplicationData from XDG_DATA_HOME.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            string preference = Path.Combine(Root, "data", "飞戈录屏", "save-folder.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(preference));
            // The preference is written before MainForm is built, so the form can already show it
            // when OutputLabel is found.
            File.WriteAllText(preference, savedFolder ?? Folder);
            dismiss.Tick += (_, __) =>
            {
                // ToList takes a snapshot first, because closing a dialog removes it from
                // Application.OpenForms while the loop would still be reading it.
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    Dialogs.Add(dialog.Text);
                    dialog.Close();
                }
            };
            // The timer starts before the form exists, so a dialog raised while the form is built
            // or shown is also closed.
            dismiss.Start();
            Form = new MainForm();
            // These lookups match the texts of the idle form, so they must run before anything
            // changes its state; First throws when no control matches.
            Action = Find<Button>(b => b.Text == "开始录制");
            State = Find<Label>(l => l.Text == "准备就绪");
            Clock = Find<Label>(l => l.Text == "00:00:00");
            Notice = Find<Label>(l => l.Text.StartsWith("原生像素录制"));
            OutputLabel = Find<Label>(l => l.AutoEllipsis);
            Resolution = Find<Label>(l => l.Text == "原生分辨率 · 不缩小画面");
            Form.Show();
            // Waits up to 10 seconds for the source list to fill; the result is not checked, so a
            // test that needs sources asserts on them itself.
            Pump(() => Source.Items.Count > 0, 10);
        }

        /// <summary>
        /// Mode and Source are the first and second ComboBox in the tree walk order of Controls,
        /// looked up again on every access.
        /// </summary>
        internal ComboBox Mode => Controls(Form).OfType<ComboBox>().ElementAt(0);

        internal ComboBox Source => Controls(Form).OfType<ComboBox>().ElementAt(1);

        internal T Find<T>(Func<T, bool> match) where T : Control
        {
            return Controls(Form).OfType<T>().First(match);
        }

        internal CheckBox Check(string text)
        {
            return Find<CheckBox>(c => c.Text == text);
        }

        /// <summary>
        /// Countdown and minimize off, sound as asked.
        /// </summary>
        internal void Prepare(bool countdown = false, bool sound = false)
        {
            Check("3 秒倒计时").Checked = countdown;
            Check("开始后最小化").Checked = false;
            Check("录制电脑声音").Checked = sound;
        }

        /// <summary>
        /// The condition is checked before the clock, so a condition already true returns true at
        /// once. Pump(() =&gt; false, 1) is a one-second wait that keeps the form responsive and
        /// returns false.
        /// </summary>
        internal bool Pump(Func<bool> until, double seconds)
        {
            var watch = Stopwatch.StartNew();
            while (!until())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    return false;
                }
                // Mono's DoEvents reads the X connection only while a message is queued.
                if (!Form.IsDisposed && Form.IsHandleCreated)
                {
                    Form.BeginInvoke(new MethodInvoker(() => { }));
                }
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        internal bool Recording()
        {
            return Pump(() => State.Text == "● 正在录制", 30);
        }

        /// <summary>
        /// Records for a second once capture runs, then waits for the saved notice.
        /// </summary>
        internal bool RecordAndSave(Action start, Action stop)
        {
            // If capture does not start within 30 seconds, stop is never called and the method
            // returns false.
            start();
            if (!Recording())
            {
                return false;
            }
            Pump(() => false, 1);
            stop();
            return Pump(() => Notice.Text.StartsWith("已保存 · "), 30);
        }

        internal string[] Recordings()
        {
            // Only .mp4 files directly in Folder count; before the form has created the folder the
            // result is empty.
            return Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*.mp4") : new string[0];
        }

        /// <summary>
        /// Blocks until the program exits; its exit code is not checked.
        /// </summary>
        internal static void Run(string program, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
            }
        }

        public void Dispose()
        {
            // A test may already have closed the form, as ClosingWhileRecordingSavesThenCloses
            // does.
            if (!Form.IsDisposed)
            {
                Form.Close();
                Pump(() => Form.IsDisposed, 30);
            }
            dismiss.Dispose();
            // Only IOException is swallowed, so a folder still in use is left behind while other
            // errors still fail the test.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        /// <summary>
        /// Depth first, with each parent before its children, which fixes the order that Mode,
        /// Source and Find rely on.
        /// </summary>
        private static IEnumerable<Control> Controls(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));
        }
    }
}
