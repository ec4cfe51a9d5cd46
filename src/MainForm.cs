/*
 * Builds a Windows Forms recorder window that captures a chosen display or window to MP4 through
 * ScreenRecorderLib, with a tray menu and a global hotkey that both route into the same start and
 * stop logic. A Phase field drives a small state machine: Idle, an optional Countdown, then
 * Starting, Recording, Saving and back to Idle. SetPhase is the single place that re-enables or
 * disables settings, buttons and tray items for each phase. Recorder events arrive off the UI
 * thread, so they are marshalled through Ui and ignored unless they come from the session still
 * held in the recorder field. A 250 ms timer updates the clock, file size and free disk space, and
 * enforces start-up timeouts. Closing while busy is deferred until the recording has been saved or
 * cancelled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ScreenRecorderLib;

namespace ClearCapture
{
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// RegisterHotKey binds a system-wide key combination to this window's handle; presses
        /// arrive as WM_HOTKEY in WndProc, and the same id must be passed to UnregisterHotKey.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint key);
        [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hwnd, int id);
        /// <summary>
        /// SetThreadExecutionState is called with ES_CONTINUOUS | ES_SYSTEM_REQUIRED while a
        /// session runs so the system does not sleep, and with ES_CONTINUOUS alone to clear that
        /// request again.
        /// </summary>
        [DllImport("kernel32.dll")] private static extern uint SetThreadExecutionState(uint flags);

        private static readonly Color Background = Color.FromArgb(17, 20, 18);
        private static readonly Color CardColor = Color.FromArgb(27, 32, 29);
        private static readonly Color Green = Color.FromArgb(169, 240, 130);
        private static readonly Color RecordingRed = Color.FromArgb(255, 118, 106);
        private static readonly Color WarningAmber = Color.FromArgb(250, 199, 92);
        private static readonly Color Secondary = Color.FromArgb(156, 169, 160);
        /// <summary>
        /// Identifier passed to RegisterHotKey and compared with the WM_HOTKEY WParam in WndProc,
        /// so both sides must use this same value.
        /// </summary>
        private const int HotkeyId = 9101;

        /// <summary>
        /// Normal flow is Idle → Countdown (only when the countdown box is ticked) → Starting →
        /// Recording → Saving → Idle. Cancels and failures jump straight back to Idle.
        /// </summary>
        private enum Phase { Idle, Countdown, Starting, Recording, Saving }

        private readonly NotifyIcon tray;
        private readonly ComboBox mode = Combo();
        private readonly ComboBox source = Combo();
        private readonly ComboBox quality = Combo();
        private readonly ComboBox fps = Combo();
        private readonly CheckBox sound = Check("录制电脑声音", true);
        private readonly CheckBox cursor = Check("显示鼠标", true);
        private readonly CheckBox countdown = Check("3 秒倒计时", true);
        private readonly CheckBox hardware = Check("硬件加速", true);
        private readonly CheckBox minimize = Check("开始后最小化", true);
        private readonly Button action = Button("开始录制", true);
        private readonly Button refresh = Button("刷新");
        private readonly Button chooseFolder = Button("更改");
        private readonly Button reveal = Button("查看录屏");
        private readonly Label clock = Label("00:00:00", 36f, Color.White);
        private readonly Label state = Label("准备就绪", 11f, Green);
        private readonly Label notice = Label("原生像素录制，让文字和细节保持清楚。", 10f, Secondary);
        private readonly Label outputLabel = Label("", 9f, Secondary);
        private readonly Label resolutionLabel = Label("原生分辨率 · 不缩小画面", 11f, Secondary);
        /// <summary>
        /// Runs only from BeginRecording until ReleaseRecorder; Tick throttles its own disk and
        /// size checks, so the 250 ms interval only sets the clock refresh rate.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 250 };
        private readonly ToolStripMenuItem trayStart = new ToolStripMenuItem("开始录制");
        private readonly ToolStripMenuItem trayStop = new ToolStripMenuItem("停止并保存");
        private readonly ToolStripMenuItem trayReveal = new ToolStripMenuItem("查看最近录屏");
        /// <summary>
        /// Restarted when the recorder reports that it is recording, so countdown and encoder
        /// start-up time never appear in the clock or the saved-duration notice.
        /// </summary>
        private readonly Stopwatch elapsed = new Stopwatch();
        /// <summary>
        /// Every control in this list is enabled only in Idle; SetPhase toggles them all, so a new
        /// option must be added here to be locked during recording.
        /// </summary>
        private readonly List<Control> settings = new List<Control>();
        /// <summary>
        /// Plain-text file holding one save folder path. It is read in the constructor and
        /// rewritten by ChooseFolder.
        /// </summary>
        private readonly string preferences = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "飞戈录屏", "save-folder.txt");
        /// <summary>
        /// Default save location under the user's Videos folder, replaced by the stored preference
        /// when that holds a rooted path.
        /// </summary>
        private string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "飞戈录屏");
        /// <summary>
        /// Path of the most recent recording with a non-zero size. It stays null until one is
        /// saved, and SetPhase uses it to enable the tray reveal item.
        /// </summary>
        private string lastFile;
        /// <summary>
        /// Target file of the current session, polled by Tick to show the growing file size.
        /// </summary>
        private string recordingPath;
        /// <summary>
        /// Base text of the resolution label; Tick appends the current file size to it, so it must
        /// be set before the timer starts.
        /// </summary>
        private string activeResolutionText = "原生分辨率 · 不缩小画面";
        /// <summary>
        /// The live session. Event handlers compare themselves against it, and ReleaseRecorder
        /// nulls it, so late events from a disposed session are dropped.
        /// </summary>
        private Recorder recorder;
        /// <summary>
        /// Exists only while ToggleRecording runs a countdown; Stop, ToggleRecording and OnClosing
        /// cancel through it, and the finally block disposes and clears it.
        /// </summary>
        private CancellationTokenSource countdownCancel;
        private Phase phase = Phase.Idle;
        /// <summary>
        /// Set by every SetPhase call; Tick measures the Starting (25 s) and Saving (90 s) limits
        /// from it.
        /// </summary>
        private DateTime phaseStarted = DateTime.UtcNow;
        private DateTime nextDiskCheck = DateTime.UtcNow;
        private DateTime nextSizeCheck = DateTime.UtcNow;
        /// <summary>
        /// Set when a close was deferred; the completion, failure and countdown-cancel paths call
        /// Close again, which then succeeds because the phase is back to Idle.
        /// </summary>
        private bool exitAfterSave;
        private bool hotkeyRegistered;

        internal MainForm()
        {
            Text = "飞戈录屏";
            ClientSize = new Size(1060, 740);
            MinimumSize = new Size(1000, 740);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Background;
            ForeColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 10f);
            AutoScaleMode = AutoScaleMode.Dpi;
            DoubleBuffered = true;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // A missing, unreadable or invalid preference file is ignored, leaving the default
            // folder in place.
            try
            {
                if (File.Exists(preferences))
                {
                    string saved = File.ReadAllText(preferences).Trim();
                    // Only an absolute path is accepted; empty or relative text keeps the default
                    // folder.
                    if (Path.IsPathRooted(saved))
                    {
                        folder = saved;
                    }
                }
            }
            catch
            {
            }

            // Two columns: a fixed 180 px brand strip on the left and the main page filling the
            // rest.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(0) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(root);

            var brand = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(23, 27, 24), Padding = new Padding(20, 30, 12, 24) };
            Label product = Label("◉ 飞戈录屏", 18f, Green);
            product.Dock = DockStyle.Top;
            product.Height = 60;
            Button library = Button("我的录屏");
            library.Dock = DockStyle.Top;
            library.Height = 44;
            library.Click += (_, __) => OpenFolder();
            Label nav = Label("录制工作台", 12f, Green);
            nav.Dock = DockStyle.Top;
            nav.Height = 54;
            Label footer = Label("每一处细节\n都值得清楚记录。\n\nWindows · 1.1.0", 11f, Secondary);
            footer.Dock = DockStyle.Bottom;
            footer.Height = 140;
            // WinForms docks children starting from the end of the Controls collection, so footer
            // takes the bottom first, then product, nav and library stack downward from the top in
            // that order.
            brand.Controls.Add(library);
            brand.Controls.Add(nav);
            brand.Controls.Add(product);
            brand.Controls.Add(footer);
            root.Controls.Add(brand, 0, 0);

            // Rows are the 92 px header, the stretching card area, the 48 px output-folder bar and
            // the 78 px action bar.
            var page = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(26), ColumnCount = 1, RowCount = 4 };
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
            root.Controls.Add(page, 1, 0);

            var header = new Panel { Dock = DockStyle.Fill };
            Label title = Label("清晰记录，轻松开拍。", 23f, Color.White);
            title.Location = new Point(0, 0);
            title.Size = new Size(510, 42);
            Label subtitle = Label("原生分辨率 / 高画质 / 电脑声音", 10f, Secondary);
            subtitle.Location = new Point(2, 49);
            subtitle.Size = new Size(460, 28);
            state.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            state.TextAlign = ContentAlignment.TopRight;
            state.Size = new Size(160, 25);
            // The state label is positioned by hand on each header resize so it stays 12 px from
            // the top against the right edge.
            header.Resize += (_, __) => state.Location = new Point(header.Width - state.Width, 12);
            header.Controls.AddRange(new Control[] { title, subtitle, state });
            page.Controls.Add(header, 0, 0);

            // The card area splits about 53/47 between the source and preview cards on the left
            // and the quality and audio cards on the right.
            var panels = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            panels.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 53));
            panels.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 47));
            page.Controls.Add(panels, 0, 1);

            var left = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Margin = new Padding(0, 0, 10, 0) };
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 185));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panels.Controls.Add(left, 0, 0);

            Panel selection = Card("01  录制内容");
            left.Controls.Add(selection, 0, 0);
            // Index 0 lists displays and index 1 lists windows; LoadSources branches on
            // SelectedIndex, so the order of these items matters.
            mode.Items.AddRange(new object[] { "整个屏幕", "单个窗口" });
            mode.SelectedIndex = 0;
            mode.Location = new Point(18, 51);
            mode.Size = new Size(150, 30);
            refresh.Location = new Point(238, 49);
            refresh.Size = new Size(74, 32);
            refresh.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            source.Location = new Point(18, 94);
            source.Size = new Size(294, 30);
            source.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Label sourceHint = Label("单窗口录制时，请保持目标窗口打开。", 9f, Secondary);
            sourceHint.Location = new Point(18, 140);
            sourceHint.Size = new Size(310, 26);
            selection.Controls.AddRange(new Control[] { mode, refresh, source, sourceHint });
            // Card children are placed with fixed coordinates, so their widths are recomputed here
            // to follow the card's width, keeping 18 px margins on each side.
            selection.Resize += (_, __) =>
            {
                refresh.Left = selection.ClientSize.Width - 92;
                source.Width = selection.ClientSize.Width - 36;
                sourceHint.Width = selection.ClientSize.Width - 36;
            };

            Panel preview = Card("CAPTURE");
            preview.Margin = new Padding(0, 12, 0, 0);
            left.Controls.Add(preview, 0, 1);
            // A monospaced font keeps the hh:mm:ss clock from shifting width as the digits change.
            clock.Font = new Font("Consolas", 34f);
            clock.TextAlign = ContentAlignment.MiddleCenter;
            clock.Location = new Point(10, 55);
            clock.Size = new Size(320, 65);
            clock.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            resolutionLabel.TextAlign = ContentAlignment.MiddleCenter;
            resolutionLabel.Location = new Point(10, 124);
            resolutionLabel.Size = new Size(320, 35);
            resolutionLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            cursor.Location = new Point(18, 177);
            cursor.AutoSize = true;
            countdown.Location = new Point(174, 177);
            countdown.AutoSize = true;
            minimize.Location = new Point(18, 214);
            minimize.AutoSize = true;
            preview.Controls.AddRange(new Control[] { clock, resolutionLabel, cursor, countdown, minimize });
            preview.Resize += (_, __) =>
            {
                clock.Width = preview.ClientSize.Width - 20;
                resolutionLabel.Width = preview.ClientSize.Width - 20;
                // The countdown checkbox sits at the card's midpoint but never left of 160 px, so
                // it cannot overlap the cursor checkbox at x = 18.
                countdown.Left = Math.Max(160, preview.ClientSize.Width / 2);
            };

            var right = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Margin = new Padding(8, 0, 0, 0) };
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 270));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panels.Controls.Add(right, 1, 0);
            Panel qualityCard = Card("02  画质与帧率");
            right.Controls.Add(qualityCard, 0, 0);
            // Index 1 selects HEVC; BeginRecording also maps each index to a bitrate factor (0 →
            // 0.36, 1 → 0.24, 2 → 0.20).
            quality.Items.AddRange(new object[] { "超清 · H.264 高码率", "超清 · HEVC 高码率", "兼容 · H.264" });
            quality.SelectedIndex = 0;
            quality.Location = new Point(18, 55);
            quality.Size = new Size(275, 30);
            quality.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Label qualityHint = Label("保留原始像素，直接保存 MP4。\nHEVC 需要电脑支持对应编码器。", 9f, Secondary);
            qualityHint.Location = new Point(18, 102);
            qualityHint.Size = new Size(280, 54);
            // BeginRecording treats index 0 as 30 frames per second and any other index as 60.
            fps.Items.AddRange(new object[] { "30 FPS", "60 FPS" });
            fps.SelectedIndex = 1;
            fps.Location = new Point(18, 171);
            fps.Size = new Size(135, 30);
            hardware.Location = new Point(173, 175);
            hardware.AutoSize = true;
            Label performanceHint = Label("不流畅时可改为 30 FPS 或关闭硬件加速。", 9f, Secondary);
            performanceHint.Location = new Point(18, 222);
            performanceHint.Size = new Size(290, 26);
            qualityCard.Controls.AddRange(new Control[] { quality, qualityHint, fps, hardware, performanceHint });
            qualityCard.Resize += (_, __) =>
            {
                quality.Width = qualityCard.ClientSize.Width - 36;
                qualityHint.Width = qualityCard.ClientSize.Width - 36;
                performanceHint.Width = qualityCard.ClientSize.Width - 36;
            };

            Panel audio = Card("03  声音");
            audio.Margin = new Padding(0, 12, 0, 0);
            right.Controls.Add(audio, 0, 1);
            sound.Location = new Point(18, 54);
            sound.AutoSize = true;
            sound.Font = new Font(Font, FontStyle.Bold);
            Label audioHint = Label("录入默认扬声器/耳机播放的电脑声音。\n关闭时只保存画面，不录麦克风。", 9f, Secondary);
            audioHint.Location = new Point(18, 94);
            audioHint.Size = new Size(295, 50);
            audio.Controls.AddRange(new Control[] { sound, audioHint });

            var bottom = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70));
            outputLabel.Text = folder;
            outputLabel.Dock = DockStyle.Fill;
            outputLabel.TextAlign = ContentAlignment.MiddleLeft;
            outputLabel.AutoEllipsis = true;
            chooseFolder.Dock = DockStyle.Fill;
            chooseFolder.Margin = new Padding(0, 7, 0, 7);
            bottom.Controls.Add(outputLabel, 0, 0);
            bottom.Controls.Add(chooseFolder, 1, 0);
            page.Controls.Add(bottom, 0, 2);

            var footerBar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
            footerBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            footerBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            footerBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            action.Dock = DockStyle.Fill;
            action.Margin = new Padding(0, 9, 15, 9);
            notice.Dock = DockStyle.Fill;
            notice.TextAlign = ContentAlignment.MiddleLeft;
            reveal.Dock = DockStyle.Fill;
            reveal.Margin = new Padding(0, 14, 0, 14);
            // Stays disabled until OnRecordingComplete saves a file with a non-zero size.
            reveal.Enabled = false;
            footerBar.Controls.Add(action, 0, 0);
            footerBar.Controls.Add(notice, 1, 0);
            footerBar.Controls.Add(reveal, 2, 0);
            page.Controls.Add(footerBar, 0, 3);

            settings.AddRange(new Control[] { mode, source, refresh, quality, fps, sound, cursor, countdown, hardware, minimize, chooseFolder });

            // Tray items share the form's handlers; the exit item calls Close, so OnClosing can
            // still defer it while recording.
            var menu = new ContextMenuStrip();
            menu.Items.Add("显示主窗口", null, (_, __) => RestoreWindow());
            menu.Items.Add(trayStart);
            menu.Items.Add(trayStop);
            menu.Items.Add(trayReveal);
            menu.Items.Add("打开录屏文件夹", null, (_, __) => OpenFolder());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("退出飞戈录屏", null, (_, __) => Close());
            tray = new NotifyIcon { Icon = Icon, Text = "飞戈录屏", Visible = true, ContextMenuStrip = menu };
            tray.DoubleClick += (_, __) => RestoreWindow();
            // The tray start item goes through ToggleRecording like the main button, so it also
            // respects the countdown and phase checks.
            trayStart.Click += async (_, __) => await ToggleRecording();
            trayStop.Click += (_, __) => Stop();
            trayStop.Enabled = false;
            trayReveal.Click += (_, __) => Reveal();
            trayReveal.Enabled = false;

            // Changing the mode rebuilds the source list, and selecting a source refreshes the
            // native resolution shown in the preview card.
            mode.SelectedIndexChanged += (_, __) => LoadSources();
            refresh.Click += (_, __) => LoadSources();
            source.SelectedIndexChanged += (_, __) => ShowDimensions();
            chooseFolder.Click += (_, __) => ChooseFolder();
            reveal.Click += (_, __) => Reveal();
            action.Click += async (_, __) => await ToggleRecording();
            timer.Tick += (_, __) => Tick();
            // Sources are loaded and the hotkey is registered only once the window is shown,
            // because RegisterHotKey needs a real window handle.
            Shown += (_, __) =>
            {
                LoadSources();
                // 0x0001 | 0x0002 is Alt + Ctrl, 0x4000 is MOD_NOREPEAT so holding the keys does
                // not repeat the toggle, and 0x78 is VK_F9. The hotkey hint is shown only when
                // registration succeeded.
                hotkeyRegistered = RegisterHotKey(Handle, HotkeyId, 0x0001 | 0x0002 | 0x4000, 0x78);
                if (hotkeyRegistered)
                {
                    notice.Text = "原生画质 · Ctrl + Alt + F9 开始 / 停止";
                }
            };
            FormClosing += OnClosing;
            // Runs after any deferred save has finished: it stops the timer, removes the tray
            // icon, frees the hotkey and clears the keep-awake request.
            FormClosed += (_, __) =>
            {
                timer.Stop();
                tray.Dispose();
                if (hotkeyRegistered)
                {
                    UnregisterHotKey(Handle, HotkeyId);
                }
                SetThreadExecutionState(0x80000000);
            };
        }

        /// <summary>
        /// AutoSize is off, so every label needs an explicit Size or Dock from its caller.
        /// </summary>
        private static Label Label(string text, float size, Color color)
        {
            return new Label { Text = text, ForeColor = color, BackColor = Color.Transparent, Font = new Font("Microsoft YaHei UI", size), AutoSize = false };
        }

        private static ComboBox Combo()
        {
            // DropDownList prevents free text, so SelectedItem is always one of the added items or
            // null.
            return new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(49, 57, 51), ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 10f), IntegralHeight = false, DropDownHeight = 320 };
        }

        private static CheckBox Check(string text, bool value)
        {
            return new CheckBox { Text = text, Checked = value, ForeColor = Color.White, BackColor = Color.Transparent, Font = new Font("Microsoft YaHei UI", 9f) };
        }

        private static Button Button(string text, bool primary = false)
        {
            // The primary style uses the green fill with dark text and a larger font; the default
            // style uses a dark fill with green text.
            return new Button
            {
                Text = text,
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Green : Color.FromArgb(42, 51, 44),
                ForeColor = primary ? Color.FromArgb(17, 25, 17) : Green,
                Font = new Font("Microsoft YaHei UI", primary ? 12 : 10),
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderSize = 0 }
            };
        }

        private static Panel Card(string title)
        {
            // Returns a filled card with its title at (18, 17); callers place their content from
            // about y = 50 downward so it stays below the title.
            Panel panel = new Panel { Dock = DockStyle.Fill, BackColor = CardColor, Margin = Padding.Empty };
            Label text = Label(title, 11f, Green);
            text.Location = new Point(18, 17);
            text.Size = new Size(280, 28);
            panel.Controls.Add(text);
            return panel;
        }

        /// <summary>
        /// Queues work on the UI thread without waiting. It does nothing once the form is disposed
        /// or has no handle, and it swallows the InvalidOperationException raised when the handle
        /// is destroyed between that check and BeginInvoke.
        /// </summary>
        private void Ui(Action work)
        {
            if (!IsDisposed && IsHandleCreated)
            {
                try { BeginInvoke(work); } catch (InvalidOperationException) { }
            }
        }

        private static long? TryGetFreeDiskBytes(string path)
        {
            try
            {
                // Only drive-letter roots such as "D:\" pass the check; a UNC path like
                // \\server\share returns null, so both disk-space checks are skipped for it.
                string root = Path.GetPathRoot(path);
                if (string.IsNullOrEmpty(root) || root.Length < 2 || root[1] != ':')
                {
                    return null;
                }
                var drive = new DriveInfo(root);
                return drive.IsReady ? drive.AvailableFreeSpace : (long?)null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Uses binary units with two decimals for GB and one for MB. For example, 1,610,612,736
        /// bytes gives "1.50 GB", and anything under 1024 bytes, including 0, shows as "1 KB".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes >= 1024L * 1024 * 1024)
            {
                return (bytes / (1024.0 * 1024 * 1024)).ToString("0.00") + " GB";
            }
            if (bytes >= 1024L * 1024)
            {
                return (bytes / (1024.0 * 1024)).ToString("0.0") + " MB";
            }
            return Math.Max(1L, bytes / 1024).ToString() + " KB";
        }

        private void LoadSources()
        {
            // The list is left unchanged outside Idle so the source of a running session is never
            // cleared from under it.
            if (phase != Phase.Idle)
            {
                return;
            }
            try
            {
                source.Items.Clear();
                // Setting SelectedIndex below fires SelectedIndexChanged, which calls
                // ShowDimensions for the first entry.
                if (mode.SelectedIndex == 0)
                {
                    foreach (var display in Recorder.GetDisplays())
                    {
                        source.Items.Add(new SourceItem(new DisplayRecordingSource(display.DeviceName), display.FriendlyName + " · " + display.DeviceName));
                    }
                }
                else
                {
                    // Windows of this process and windows with blank titles are filtered out, so
                    // the recorder cannot be pointed at its own window.
                    int currentProcessId = Process.GetCurrentProcess().Id;
                    foreach (var window in Recorder.GetWindows().Where(w => w.Pid != currentProcessId && !string.IsNullOrWhiteSpace(w.Title)))
                    {
                        source.Items.Add(new SourceItem(new WindowRecordingSource(window.Handle), window.Title));
                    }
                }
                if (source.Items.Count > 0)
                {
                    source.SelectedIndex = 0;
                }
                else
                {
                    notice.Text = "没有找到可录制内容，请打开目标窗口后刷新。";
                }
                // Starting is possible only with at least one source; any enumeration error
                // disables both start entries and reports the exception.
                action.Enabled = source.Items.Count > 0;
                trayStart.Enabled = source.Items.Count > 0;
            }
            catch (Exception ex)
            {
                action.Enabled = false;
                trayStart.Enabled = false;
                Program.Report(ex);
            }
        }

        private Size Dimensions(RecordingSourceBase capture)
        {
            // Odd sizes are rounded down to even values, with a minimum of 2; for example, 1365 ×
            // 767 becomes 1364 × 766.
            ScreenSize size = Recorder.GetOutputDimensionsForRecordingSources(new[] { capture }).CombinedOutputSize;
            return new Size(Math.Max(2, (int)size.Width / 2 * 2), Math.Max(2, (int)size.Height / 2 * 2));
        }

        private void ShowDimensions()
        {
            try
            {
                var item = source.SelectedItem as SourceItem;
                if (item != null)
                {
                    Size size = Dimensions(item.Source);
                    activeResolutionText = string.Format("{0} × {1} · 原生像素", size.Width, size.Height);
                    resolutionLabel.Text = activeResolutionText;
                }
            }
            catch
            {
                // If the size query fails, the generic native-resolution text is restored instead
                // of keeping a stale size.
                activeResolutionText = "原生分辨率 · 不缩小画面";
                resolutionLabel.Text = activeResolutionText;
            }
        }

        private async Task ToggleRecording()
        {
            // A second press during the countdown cancels it; the pending Task.Delay throws
            // OperationCanceledException into the catch below.
            if (phase == Phase.Countdown)
            {
                countdownCancel?.Cancel();
                return;
            }
            if (phase == Phase.Recording || phase == Phase.Starting)
            {
                Stop();
                return;
            }
            // Any phase other than Idle (that is, Saving) is ignored, as is a start with no
            // selected source.
            if (phase != Phase.Idle || !(source.SelectedItem is SourceItem))
            {
                return;
            }
            try
            {
                if (countdown.Checked)
                {
                    countdownCancel = new CancellationTokenSource();
                    SetPhase(Phase.Countdown);
                    for (int count = 3; count > 0; count--)
                    {
                        clock.Text = count.ToString();
                        action.Text = "取消倒计时 · " + count;
                        state.Text = "倒计时 " + count + " 秒";
                        // Each step waits one second and can be cancelled. Cancelling lands in the
                        // OperationCanceledException handler, which resets to Idle and completes a
                        // deferred close.
                        await Task.Delay(1000, countdownCancel.Token);
                    }
                }
                BeginRecording();
            }
            catch (OperationCanceledException)
            {
                SetPhase(Phase.Idle);
                clock.Text = "00:00:00";
                if (exitAfterSave)
                {
                    Close();
                }
            }
            catch (Exception ex)
            {
                ReleaseRecorder();
                SetPhase(Phase.Idle);
                Program.Report(ex);
            }
            finally
            {
                countdownCancel?.Dispose();
                countdownCancel = null;
            }
        }

        private void BeginRecording()
        {
            var item = (SourceItem)source.SelectedItem;
            // The folder is created, then a throwaway file is created and deleted to prove it is
            // writable before any encoder is set up; failures throw to ToggleRecording.
            Directory.CreateDirectory(folder);
            string probe = Path.Combine(folder, ".write-test-" + Guid.NewGuid().ToString("N"));
            using (File.Create(probe)) { }
            File.Delete(probe);
            long? free = TryGetFreeDiskBytes(folder);
            // Starting requires 500 MB free; Tick stops recording later once free space drops
            // below 250 MB. A null result, such as on a network path, skips this check.
            if (free.HasValue && free.Value < 500L * 1024 * 1024)
            {
                throw new IOException("保存位置可用空间不足 500 MB，请更换目录。");
            }

            Size size = Dimensions(item.Source);
            int frameRate = fps.SelectedIndex == 0 ? 30 : 60;
            RecordingSourceBase capture = item.Source;
            if (capture is DisplayRecordingSource display)
            {
                display.IsCursorCaptureEnabled = cursor.Checked;
                // Displays are captured with the Desktop Duplication API; windows keep the
                // library's default capture API.
                display.RecorderApi = RecorderApi.DesktopDuplication;
            }
            if (capture is WindowRecordingSource window)
            {
                window.IsCursorCaptureEnabled = cursor.Checked;
            }
            // Bitrate is width × height × fps × factor, clamped to 16–240 Mbps. For example, 1920
            // × 1080 at 60 fps with factor 0.36 gives 44,789,760; HEVC at 30 fps gives 14,929,920,
            // which is raised to 16,000,000; 5120 × 2880 at 60 fps with factor 0.36 exceeds the
            // cap and is held at 240,000,000.
            int bitrate = (int)Math.Min(240000000d, Math.Max(16000000d, (double)size.Width * size.Height * frameRate * (quality.SelectedIndex == 1 ? 0.24 : quality.SelectedIndex == 2 ? 0.20 : 0.36)));
            var audio = new AudioOptions
            {
                IsAudioEnabled = sound.Checked,
                Channels = AudioChannels.Stereo,
                Bitrate = AudioBitrate.bitrate_192kbps
            };
            // Loopback captures what the default output device plays; no microphone source is ever
            // added.
            if (sound.Checked)
            {
                audio.AudioSources.Add(LoopbackAudioSource.Default);
            }
            IVideoEncoder encoder;
            // HEVC uses constant bitrate with the Main profile; both other choices use H.264 High
            // with unconstrained VBR at the same computed bitrate.
            if (quality.SelectedIndex == 1)
            {
                encoder = new H265VideoEncoder { BitrateMode = H265BitrateControlMode.CBR, EncoderProfile = H265Profile.Main };
            }
            else
            {
                encoder = new H264VideoEncoder { BitrateMode = H264BitrateControlMode.UnconstrainedVBR, EncoderProfile = H264Profile.High };
            }
            var options = new RecorderOptions
            {
                SourceOptions = new SourceOptions { RecordingSources = new List<RecordingSourceBase> { capture } },
                OutputOptions = new OutputOptions { RecorderMode = RecorderMode.Video },
                AudioOptions = audio,
                MouseOptions = new MouseOptions { IsMousePointerEnabled = cursor.Checked, IsMouseClicksDetected = false },
                VideoEncoderOptions = new VideoEncoderOptions
                {
                    Encoder = encoder,
                    Framerate = frameRate,
                    Bitrate = bitrate,
                    Quality = 90,
                    IsHardwareEncodingEnabled = hardware.Checked,
                    IsFixedFramerate = false,
                    IsMp4FastStartEnabled = true,
                    IsFragmentedMp4Enabled = false,
                    IsThrottlingDisabled = false
                }
            };
            // A timestamp to the second plus four hex characters from a GUID keeps two recordings
            // started in the same second from sharing a name.
            recordingPath = Path.Combine(folder, "飞戈录屏_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 4) + ".mp4");
            var session = Recorder.CreateRecorder(options);
            recorder = session;
            // The library's first Recording status moves Starting to Recording and restarts the
            // stopwatch. A Recording status in any other phase, such as after Stop moved to
            // Saving, is ignored.
            session.OnStatusChanged += (_, e) => Ui(() =>
            {
                if (recorder != session)
                {
                    return;
                }
                if (e.Status == RecorderStatus.Recording && phase == Phase.Starting)
                {
                    elapsed.Restart();
                    SetPhase(Phase.Recording);
                    notice.Text = "正在录制 · 托盘或 Ctrl + Alt + F9 停止";
                    if (minimize.Checked)
                    {
                        WindowState = FormWindowState.Minimized;
                    }
                }
            });
            session.OnRecordingComplete += (_, e) => Ui(() =>
            {
                if (recorder != session)
                {
                    return;
                }
                // A missing or empty output file counts as a failed recording; an empty file is
                // deleted and the previous lastFile is kept.
                string path = e.FilePath;
                long bytes = File.Exists(path) ? new FileInfo(path).Length : 0L;
                bool valid = bytes > 0;
                // Releasing before SetPhase means SetPhase(Idle) already sees a null recorder, and
                // trayReveal picks up the new lastFile on the next SetPhase call.
                ReleaseRecorder();
                SetPhase(Phase.Idle);
                if (valid)
                {
                    lastFile = path;
                    reveal.Enabled = true;
                    trayReveal.Enabled = true;
                    string sizeText = FormatBytes(bytes);
                    notice.Text = "已保存 · " + elapsed.Elapsed.ToString("hh\\:mm\\:ss") + " · " + sizeText + "\n" + Path.GetFileName(path);
                    tray.ShowBalloonTip(3000, "飞戈录屏", "已保存 " + Path.GetFileName(path) + "（" + sizeText + "）", ToolTipIcon.Info);
                }
                else
                {
                    try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) { File.Delete(path); } } catch { }
                    MessageBox.Show("没有生成有效录屏文件，请检查录制源后重试。", "飞戈录屏");
                }
                if (exitAfterSave)
                {
                    Close();
                }
            });
            // A failure restores the window, which may be minimized, before showing the error, and
            // then finishes a pending exit.
            session.OnRecordingFailed += (_, e) => Ui(() =>
            {
                if (recorder != session)
                {
                    return;
                }
                ReleaseRecorder();
                SetPhase(Phase.Idle);
                RestoreWindow();
                notice.Text = "录制未完成，请检查设置后重试。";
                MessageBox.Show("录制失败：" + e.Error + "\n\n可尝试选择其他屏幕、改为 30 FPS 或切换硬件加速。5K 录制需要编码器支持；H.264 不支持时可尝试 HEVC。\n\n未完成的文件保留在保存目录。", "飞戈录屏", MessageBoxButtons.OK, MessageBoxIcon.Error);
                if (exitAfterSave)
                {
                    Close();
                }
            });
            // Excludes this form from capture so it does not appear in display recordings.
            Recorder.SetExcludeFromCapture(Handle, true);
            SetThreadExecutionState(0x80000001);
            elapsed.Reset();
            clock.Text = "00:00:00";
            // The phase is set to Starting and the timer is started before Record, so the
            // 25-second start-up timeout in Tick is already running when the encoder starts.
            SetPhase(Phase.Starting);
            timer.Start();
            nextDiskCheck = DateTime.UtcNow.AddSeconds(5);
            nextSizeCheck = DateTime.UtcNow.AddSeconds(1);
            activeResolutionText = string.Format("{0} × {1} · {2} FPS", size.Width, size.Height, frameRate);
            resolutionLabel.Text = activeResolutionText;
            session.Record(recordingPath);
        }

        /// <summary>
        /// Disables the settings in every phase except Idle and sets the state label, its colour,
        /// the main button and the tray items from the new phase. The main button is disabled only
        /// while saving, and in Idle also when there are no sources.
        /// </summary>
        private void SetPhase(Phase next)
        {
            phase = next;
            phaseStarted = DateTime.UtcNow;
            foreach (var control in settings)
            {
                control.Enabled = next == Phase.Idle;
            }
            state.Text = next == Phase.Recording ? "● 正在录制" : next == Phase.Starting ? "正在启动" : next == Phase.Countdown ? "准备录制" : next == Phase.Saving ? "正在保存…" : "准备就绪";
            state.ForeColor = next == Phase.Recording ? RecordingRed : next == Phase.Idle ? Green : WarningAmber;
            action.Text = next == Phase.Recording ? "停止并保存" : next == Phase.Starting ? "取消录制" : next == Phase.Countdown ? "取消倒计时" : next == Phase.Saving ? "正在保存…" : "开始录制";
            action.Enabled = next != Phase.Saving && (next != Phase.Idle || source.Items.Count > 0);
            action.BackColor = next == Phase.Recording ? RecordingRed : Green;
            trayStart.Enabled = next == Phase.Idle && source.Items.Count > 0;
            trayStop.Enabled = next == Phase.Starting || next == Phase.Recording;
            trayReveal.Enabled = next == Phase.Idle && lastFile != null;
        }

        private void Stop()
        {
            if (phase == Phase.Countdown)
            {
                countdownCancel?.Cancel();
                return;
            }
            // Only Starting and Recording have a session to stop; other phases return here, so
            // repeated stop requests are harmless.
            if (phase != Phase.Recording && phase != Phase.Starting)
            {
                return;
            }
            SetPhase(Phase.Saving);
            elapsed.Stop();
            notice.Text = "正在写入视频索引，请稍候…";
            try
            {
                // Stop finishes asynchronously: the phase stays Saving until OnRecordingComplete
                // or OnRecordingFailed arrives through Ui. If Stop throws, the session is released
                // at once.
                recorder?.Stop();
            }
            catch (Exception ex)
            {
                ReleaseRecorder();
                SetPhase(Phase.Idle);
                Program.Report(ex);
            }
        }

        private void ReleaseRecorder()
        {
            timer.Stop();
            elapsed.Stop();
            // The field is cleared before Dispose so any event the old session still raises fails
            // the session check in its handler.
            Recorder old = recorder;
            recorder = null;
            old?.Dispose();
            SetThreadExecutionState(0x80000000);
            tray.Text = "飞戈录屏";
            // Replaces the FPS and size text set during recording with the native resolution of
            // the current selection.
            ShowDimensions();
        }

        private void Tick()
        {
            if (phase == Phase.Recording)
            {
                clock.Text = elapsed.Elapsed.ToString("hh\\:mm\\:ss");
                tray.Text = "飞戈录屏 · " + clock.Text;
                // The file size is read at most once per second, and a read error skips that
                // update.
                if (DateTime.UtcNow >= nextSizeCheck)
                {
                    nextSizeCheck = DateTime.UtcNow.AddSeconds(1);
                    try
                    {
                        if (!string.IsNullOrEmpty(recordingPath) && File.Exists(recordingPath))
                        {
                            long bytes = new FileInfo(recordingPath).Length;
                            if (bytes > 0)
                            {
                                resolutionLabel.Text = activeResolutionText + " · " + FormatBytes(bytes);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                if (DateTime.UtcNow >= nextDiskCheck)
                {
                    nextDiskCheck = DateTime.UtcNow.AddSeconds(5);
                    long? free = TryGetFreeDiskBytes(folder);
                    // Below 250 MB free, the recording is stopped and saved, and the low-space
                    // message replaces Stop's saving text.
                    if (free.HasValue && free.Value < 250L * 1024 * 1024)
                    {
                        Stop();
                        notice.Text = "磁盘空间不足，已自动停止并正在保存。";
                    }
                }
            }
            else if (phase == Phase.Starting && DateTime.UtcNow - phaseStarted > TimeSpan.FromSeconds(25))
            {
                Stop();
                notice.Text = "启动超时，正在结束录制；请检查目标窗口或编码器。";
            }
            else if (phase == Phase.Saving && DateTime.UtcNow - phaseStarted > TimeSpan.FromSeconds(90))
            {
                notice.Text = "保存用时较长，请等待磁盘写入完成。";
            }
        }

        private void ChooseFolder()
        {
            using (var dialog = new FolderBrowserDialog { Description = "选择录屏保存文件夹", SelectedPath = folder, ShowNewFolderButton = true })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // The new folder takes effect immediately; a failure to save it as the
                    // preference is reported but does not undo the change.
                    folder = dialog.SelectedPath;
                    outputLabel.Text = folder;
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(preferences));
                        File.WriteAllText(preferences, folder);
                    }
                    catch (Exception ex)
                    {
                        Program.Report(ex);
                    }
                }
            }
        }

        private void OpenFolder()
        {
            try
            {
                // The folder is created first so Explorer always has a real path to open, even
                // before the first recording.
                Directory.CreateDirectory(folder);
                // Explorer opens the folder; Mono cannot shell-open a folder by its path alone.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Program.Report(ex);
            }
        }

        private void Reveal()
        {
            if (lastFile != null && File.Exists(lastFile))
            {
                // /select opens Explorer with the file highlighted; when lastFile is gone, the
                // containing folder is opened instead.
                Process.Start("explorer.exe", "/select,\"" + lastFile + "\"");
            }
            else
            {
                OpenFolder();
            }
        }

        private void RestoreWindow()
        {
            // Show handles a hidden form and Normal undoes a minimize before the window is
            // activated.
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            // Closing during a countdown is cancelled; the OperationCanceledException handler in
            // ToggleRecording then calls Close again once the phase is Idle.
            if (phase == Phase.Countdown)
            {
                e.Cancel = true;
                exitAfterSave = true;
                countdownCancel?.Cancel();
                return;
            }
            // In Starting, Recording or Saving the close is held back and a stop is requested; the
            // completion or failure handler repeats Close after the file is written.
            if (phase != Phase.Idle)
            {
                e.Cancel = true;
                exitAfterSave = true;
                Stop();
            }
        }

        protected override void WndProc(ref Message message)
        {
            // 0x0312 is WM_HOTKEY; only this form's id toggles recording, and the message is
            // consumed rather than passed on.
            if (message.Msg == 0x0312 && message.WParam.ToInt32() == HotkeyId)
            {
                ToggleRecording();
                return;
            }
            base.WndProc(ref message);
        }
    }
}
