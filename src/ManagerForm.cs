/*
 * Runs the console for the desktop boxes. It loads the saved AppState through StateStore, builds
 * one NestWindow per BoxState, and keeps three things in step as boxes are created, sorted into,
 * renamed, hidden or deleted: the list view, the _windows dictionary and _state. Box windows
 * receive this form and call back through RequestSave, RefreshBoxList, ShowStatus, the snap and
 * reflow helpers and the search helpers, so every layout write goes through SaveNow. It also owns
 * the process-wide hooks: a Ctrl+Alt+D global hotkey registered once the form is shown, and a tray
 * icon that keeps the app alive when the console is closed. It also writes a per-user Run registry
 * entry for silent logon starts, and a per-user ShellNew registration that relaunches the
 * executable with --new-box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DesktopNest
{
    public class ManagerForm : Form
    {
        /// <summary>
        /// Win32 global hotkey registration. The form's handle then receives WM_HOTKEY with the id
        /// in WParam, and WndProc matches it against HOTKEY_ID.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint virtualKey);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
        /// <summary>
        /// Called after the file-class registry keys are written, so Explorer reloads associations
        /// and picks up the new ShellNew entry.
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(uint eventId, uint flags, IntPtr item1, IntPtr item2);

        private const int WM_HOTKEY = 0x0312;
        /// <summary>
        /// Private hotkey id. RegisterHotKey, UnregisterHotKey and WndProc must all use this same
        /// value.
        /// </summary>
        private const int HOTKEY_ID = 0xDD01;
        private const uint MOD_ALT = 0x0001;
        private const uint MOD_CONTROL = 0x0002;

        /// <summary>
        /// Event and flag pair for SHChangeNotify: associations changed, with both item pointers
        /// passed as zero.
        /// </summary>
        private const uint SHCNE_ASSOCCHANGED = 0x08000000;
        private const uint SHCNF_IDLIST = 0x0000;

        private readonly StateStore _store;
        private readonly AppState _state;
        /// <summary>
        /// Live box windows keyed by BoxState.Id. CreateNestWindows and each box-creating method
        /// add one entry per box, and lookups elsewhere use TryGetValue because deletion removes
        /// entries.
        /// </summary>
        private readonly Dictionary<string, NestWindow> _windows;
        /// <summary>
        /// Records of the most recent sort only. AutoImportClicked clears it before each run and
        /// UndoImportClicked consumes and clears it, so undo never reaches back further than one
        /// sort.
        /// </summary>
        private readonly List<AddedRecord> _lastImport;
        /// <summary>
        /// Debounce for RequestSave. Each request restarts the 600 ms countdown, so a burst of
        /// drags or resizes produces one write after the last one.
        /// </summary>
        private readonly Timer _saveTimer;
        /// <summary>
        /// Fires 5 seconds after the latest ShowStatus call and replaces the footer message with
        /// the default layout hint.
        /// </summary>
        private readonly Timer _statusTimer;
        private readonly ListView _boxList;
        private readonly Label _statusLabel;
        private readonly Button _toggleButton;
        private readonly Button _undoButton;
        private readonly CheckBox _startupCheck;
        private readonly NotifyIcon _trayIcon;
        /// <summary>
        /// Set from --background, the flag that SetStartupEnabled writes into the Run entry. It
        /// makes the console start minimized without a taskbar button, and ManagerShown then hides
        /// it while the boxes still show.
        /// </summary>
        private readonly bool _backgroundLaunch;
        /// <summary>
        /// Set from --new-box, the flag that the ShellNew command passes. It makes ManagerShown
        /// queue CreateBoxFromShell.
        /// </summary>
        private readonly bool _createBoxOnLaunch;
        /// <summary>
        /// Stays false until ExitApplication runs. While it is false, a user close only hides the
        /// console to the tray.
        /// </summary>
        private bool _allowClose;

        /// <summary>
        /// Reports whether ExitApplication has started; it turns true before the box windows are
        /// closed there.
        /// </summary>
        public bool IsExiting
        {
            get { return _allowClose; }
        }

        /// <summary>
        /// Order matters here. The state is loaded before anything reads _state. The controls and
        /// timers exist before EnsureInitialState and CreateNestWindows run, because those save and
        /// build windows that receive this form. The Shown, Resize and FormClosing handlers are
        /// attached last.
        /// </summary>
        public ManagerForm()
        {
            _store = new StateStore();
            _state = _store.Load();
            _windows = new Dictionary<string, NestWindow>();
            _lastImport = new List<AddedRecord>();
            // Matching is case-insensitive and checks every argument, including the executable
            // path in element zero.
            _backgroundLaunch = Environment.GetCommandLineArgs().Any(arg => string.Equals(arg, "--background", StringComparison.OrdinalIgnoreCase));
            _createBoxOnLaunch = Environment.GetCommandLineArgs().Any(arg => string.Equals(arg, "--new-box", StringComparison.OrdinalIgnoreCase));
            // A registration failure is ignored; the app then runs without the ShellNew entry.
            try
            {
                RegisterShellNewEntry();
            }
            catch
            {
            }
            // New installations default to desktop-resident silent startup.
            // Respect an explicit user change after that first initialization.
            if (!_state.StartupPreferenceInitialized)
            {
                // The flag is saved only after SetStartupEnabled succeeds, so a failed first
                // attempt is retried on the next launch.
                try
                {
                    SetStartupEnabled(true);
                    _state.StartupPreferenceInitialized = true;
                    _store.Save(_state);
                }
                catch
                {
                }
            }
            else if (IsStartupEnabled())
            {
                // Keep the autostart command path aligned with the current executable.
                try { SetStartupEnabled(true); } catch { }
            }

            Text = "桌面收纳站";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(920, 680);
            MinimumSize = new Size(780, 580);
            BackColor = Color.FromArgb(241, 244, 252);
            Font = new Font("Microsoft YaHei UI", 9.75f, FontStyle.Regular);
            AutoScaleMode = AutoScaleMode.Dpi;
            Icon = AppInfo.LoadIcon();
            // The form is still shown once, because ManagerShown runs on Shown to register the
            // hotkey and show the boxes. ManagerShown then queues the final hide.
            if (_backgroundLaunch)
            {
                WindowState = FormWindowState.Minimized;
                ShowInTaskbar = false;
            }

            GradientPanel hero = new GradientPanel();
            hero.Dock = DockStyle.Top;
            hero.Height = 126;
            hero.ColorTop = Color.FromArgb(222, 226, 255);
            hero.ColorBottom = Color.FromArgb(178, 235, 244);
            Controls.Add(hero);

            Label titleLabel = new Label();
            titleLabel.Text = "桌面收纳站";
            titleLabel.ForeColor = Color.FromArgb(31, 38, 91);
            titleLabel.BackColor = Color.Transparent;
            titleLabel.Font = new Font("Microsoft YaHei UI", 23f, FontStyle.Bold);
            titleLabel.Location = new Point(28, 20);
            titleLabel.AutoSize = true;
            hero.Controls.Add(titleLabel);

            Label subtitleLabel = new Label();
            subtitleLabel.Text = "像文件夹一样整理桌面 · 拖入即移动 · 拖出即可还原";
            subtitleLabel.ForeColor = Color.FromArgb(50, 65, 105);
            subtitleLabel.BackColor = Color.Transparent;
            subtitleLabel.Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Regular);
            subtitleLabel.Location = new Point(31, 75);
            subtitleLabel.AutoSize = true;
            hero.Controls.Add(subtitleLabel);

            Label hotkey = new Label();
            hotkey.Text = "  Ctrl + Alt + D   隐藏 / 显示全部  ";
            hotkey.ForeColor = Color.FromArgb(39, 49, 105);
            hotkey.BackColor = Color.FromArgb(214, 219, 249);
            hotkey.Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold);
            hotkey.Padding = new Padding(12, 9, 12, 9);
            hotkey.AutoSize = true;
            hotkey.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            hotkey.Location = new Point(640, 32);
            hero.Controls.Add(hotkey);
            // Keeps the hotkey badge 24 px from the hero's right edge. The fixed Location x of 640
            // only holds until the first resize.
            hero.Resize += (sender, e) => { hotkey.Left = hero.Width - hotkey.Width - 24; };

            FlowLayoutPanel toolbar = new FlowLayoutPanel();
            toolbar.Dock = DockStyle.Top;
            toolbar.Height = 108;
            toolbar.Padding = new Padding(23, 18, 14, 10);
            toolbar.BackColor = Color.White;
            toolbar.WrapContents = true;
            Controls.Add(toolbar);
            // WinForms docks controls starting from the back of the z-order. Bringing the toolbar
            // to the front therefore docks it after the hero, so it sits directly under the hero's
            // top strip.
            toolbar.BringToFront();
            toolbar.Controls.Add(CreateActionButton("＋ 新建收纳盒", Color.FromArgb(79, 70, 229), NewBoxClicked));
            toolbar.Controls.Add(CreateActionButton("分类收纳桌面", Color.FromArgb(13, 148, 136), AutoImportClicked));
            // Kept in a field because ToggleAllBoxes rewrites its caption between hiding all and
            // showing all.
            _toggleButton = CreateActionButton("隐藏全部", Color.FromArgb(55, 65, 81), ToggleAllClicked);
            toolbar.Controls.Add(_toggleButton);
            _undoButton = CreateActionButton("撤销最近导入", Color.FromArgb(234, 88, 12), UndoImportClicked);
            // Disabled until a sort adds at least one item. AutoImportClicked enables it and
            // UndoImportClicked disables it again.
            _undoButton.Enabled = false;
            toolbar.Controls.Add(_undoButton);
            toolbar.Controls.Add(CreateActionButton("清理失效项目", Color.FromArgb(190, 24, 93), CleanMissingClicked));

            _startupCheck = new CheckBox();
            _startupCheck.Text = "桌面常驻（开机静默启动）";
            _startupCheck.AutoSize = true;
            _startupCheck.Margin = new Padding(12, 10, 8, 0);
            _startupCheck.ForeColor = Color.FromArgb(48, 57, 79);
            // Checked is set before the handler is attached, so reading the registry here never
            // triggers StartupCheckChanged or a registry write.
            _startupCheck.Checked = IsStartupEnabled();
            _startupCheck.CheckedChanged += StartupCheckChanged;
            toolbar.Controls.Add(_startupCheck);

            Panel content = new Panel();
            content.Dock = DockStyle.Fill;
            content.Padding = new Padding(24, 16, 24, 18);
            content.BackColor = Color.FromArgb(241, 244, 252);
            Controls.Add(content);
            content.BringToFront();

            Label listTitle = new Label();
            listTitle.Text = "我的收纳盒   ·   可按 Ctrl / Shift 多选后批量删除";
            listTitle.Font = new Font("Microsoft YaHei UI", 12.5f, FontStyle.Bold);
            listTitle.ForeColor = Color.FromArgb(39, 44, 77);
            listTitle.Dock = DockStyle.Top;
            listTitle.Height = 42;
            content.Controls.Add(listTitle);

            ShadowCard card = new ShadowCard();
            card.Dock = DockStyle.Fill;
            content.Controls.Add(card);

            // SmoothListView is configured only through ListView members from here on.
            _boxList = new SmoothListView();
            _boxList.Dock = DockStyle.Fill;
            _boxList.View = View.Details;
            _boxList.FullRowSelect = true;
            _boxList.GridLines = false;
            // Keeps the selection visible while focus is in the context menu, the prompt dialog or
            // the confirmation box, since rename and delete act on that selection.
            _boxList.HideSelection = false;
            _boxList.BorderStyle = BorderStyle.None;
            _boxList.BackColor = Color.White;
            _boxList.ForeColor = Color.FromArgb(35, 42, 70);
            _boxList.Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Regular);
            // Multiple selection is used only by DeleteSelectedBox; show and rename act on the
            // first selected row alone.
            _boxList.MultiSelect = true;
            _boxList.Columns.Add("名称", 290);
            _boxList.Columns.Add("项目数", 100);
            _boxList.Columns.Add("状态", 120);
            _boxList.Columns.Add("桌面位置", 180);
            _boxList.DoubleClick += (sender, e) => ShowSelectedBox();
            _boxList.KeyDown += BoxListKeyDown;
            card.Controls.Add(_boxList);
            // Docking starts from the back of the z-order, so the filled card goes to the front:
            // the title takes its top strip before the card fills the rest.
            card.BringToFront();

            ContextMenuStrip listMenu = new ContextMenuStrip();
            listMenu.Font = Font;
            listMenu.Items.Add("显示并定位", null, (sender, e) => ShowSelectedBox());
            listMenu.Items.Add("重命名", null, (sender, e) => RenameSelectedBox());
            listMenu.Items.Add(new ToolStripSeparator());
            listMenu.Items.Add("删除收纳盒（内容移回桌面）", null, (sender, e) => DeleteSelectedBox());
            _boxList.ContextMenuStrip = listMenu;

            Panel footer = new Panel();
            footer.Dock = DockStyle.Bottom;
            footer.Height = 62;
            footer.BackColor = Color.FromArgb(229, 233, 246);
            Controls.Add(footer);

            _statusLabel = new Label();
            _statusLabel.Text = "准备就绪。双击列表中的收纳盒可以重新显示它。";
            _statusLabel.ForeColor = Color.FromArgb(65, 82, 96);
            _statusLabel.AutoEllipsis = true;
            _statusLabel.Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Regular);
            _statusLabel.Location = new Point(22, 10);
            _statusLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _statusLabel.Width = 820;
            footer.Controls.Add(_statusLabel);

            Label versionLabel = new Label();
            versionLabel.Text = "开发者：林一鸣    版本：v2.5.1    更新日期：2026年08月26日";
            versionLabel.ForeColor = Color.FromArgb(88, 96, 125);
            versionLabel.Font = new Font("Microsoft YaHei UI", 8.5f, FontStyle.Regular);
            versionLabel.AutoSize = true;
            versionLabel.Location = new Point(22, 36);
            footer.Controls.Add(versionLabel);
            // Stretches the status label with the footer, leaving 22 px on each side (44 in
            // total).
            footer.Resize += (sender, e) => { _statusLabel.Width = footer.Width - 44; };

            _saveTimer = new Timer();
            _saveTimer.Interval = 600;
            _saveTimer.Tick += SaveTimerTick;

            _statusTimer = new Timer();
            _statusTimer.Interval = 5000;
            _statusTimer.Tick += (sender, e) =>
            {
                // Stops itself so the default hint is written once; the next ShowStatus call
                // restarts the timer.
                _statusTimer.Stop();
                _statusLabel.Text = "布局已自动保存。拖入收纳盒会移动真实文件，拖出可放回桌面或其他文件夹。";
            };

            _trayIcon = new NotifyIcon();
            _trayIcon.Icon = AppInfo.LoadIcon();
            _trayIcon.Text = "桌面收纳站";
            // Visible from construction onward, including background launches, so the console
            // stays reachable from the tray. ExitApplication hides the icon before quitting.
            _trayIcon.Visible = true;
            _trayIcon.DoubleClick += (sender, e) => ShowManager();

            ContextMenuStrip trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("打开控制台", null, (sender, e) => ShowManager());
            trayMenu.Items.Add("隐藏/显示全部", null, (sender, e) => ToggleAllBoxes());
            trayMenu.Items.Add(new ToolStripSeparator());
            // The tray's exit item is the only caller of ExitApplication in this form, so it is
            // the only path that sets _allowClose.
            trayMenu.Items.Add("退出", null, (sender, e) => ExitApplication());
            _trayIcon.ContextMenuStrip = trayMenu;

            // Runs after every control and timer exists, because it may call SaveNow, whose error
            // path uses the status label and the status timer.
            EnsureInitialState();
            // ShowBox is not called here; ManagerShown decides which boxes appear.
            CreateNestWindows();
            RefreshBoxList();
            Shown += ManagerShown;
            Resize += ManagerResize;
            FormClosing += ManagerFormClosing;
        }

        /// <summary>
        /// Seeds one default box when the saved state has none, so a first launch always has a box.
        /// It sits 360 px left of the primary work area's right edge and 70 px below its top. With
        /// a 1920x1040 work area at the origin, the 320x260 box lands at (1560, 70).
        /// </summary>
        private void EnsureInitialState()
        {
            if (_state.Boxes.Count > 0)
            {
                return;
            }
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            BoxState state = new BoxState();
            state.Title = "待处理";
            state.AccentColor = "#397B9F";
            state.X = area.Right - 360;
            state.Y = area.Top + 70;
            state.Width = 320;
            state.Height = 260;
            state.ExpandedHeight = 260;
            _state.Boxes.Add(state);
            SaveNow();
        }

        private void CreateNestWindows()
        {
            foreach (BoxState box in _state.Boxes)
            {
                // Any box whose Id is empty gets a 32-hex-digit Guid ("N" format, no hyphens)
                // before the Id is used as the _windows key. The new Id is persisted by the next
                // save.
                if (string.IsNullOrEmpty(box.Id))
                {
                    box.Id = Guid.NewGuid().ToString("N");
                }
                // Indexer assignment means that if two boxes share an Id, only the later window
                // stays in the dictionary.
                _windows[box.Id] = new NestWindow(this, box);
            }
        }

        /// <summary>
        /// Builds a flat toolbar button in the given color. ControlPaint makes the hover shade 12%
        /// lighter and the pressed shade 8% darker. MinimumSize holds short captions at 138x42, and
        /// AutoSize widens longer ones.
        /// </summary>
        private Button CreateActionButton(string text, Color color, EventHandler handler)
        {
            Button button = new Button();
            button.Text = text;
            button.AutoSize = true;
            button.MinimumSize = new Size(138, 42);
            button.Margin = new Padding(5, 0, 7, 8);
            button.Padding = new Padding(10, 0, 10, 0);
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = ControlPaint.Light(color, 0.12f);
            button.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(color, 0.08f);
            button.BackColor = color;
            button.ForeColor = Color.White;
            button.Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold);
            button.Cursor = Cursors.Hand;
            button.Click += handler;
            return button;
        }

        /// <summary>
        /// Debounced save for the box windows. Stopping and starting restarts the 600 ms interval,
        /// so ten calls 100 ms apart produce one save 600 ms after the last call. The null check
        /// covers calls made before the constructor assigns the timer.
        /// </summary>
        public void RequestSave()
        {
            if (_saveTimer == null)
            {
                return;
            }
            _saveTimer.Stop();
            _saveTimer.Start();
        }

        /// <summary>
        /// Returns the screen rectangles of every other visible, undisposed box for the caller to
        /// snap against. PointToScreen(Point.Empty) gives each window's client origin in screen
        /// coordinates, which is paired with the window's full Size.
        /// </summary>
        internal List<Rectangle> GetSnapTargetBounds(NestWindow source)
        {
            List<Rectangle> targets = new List<Rectangle>();
            foreach (NestWindow window in _windows.Values)
            {
                if (window != source && !window.IsDisposed && window.Visible)
                {
                    targets.Add(new Rectangle(window.PointToScreen(Point.Empty), window.Size));
                }
            }
            return targets;
        }

        /// <summary>
        /// Flattens every box's items into box-and-reference pairs, in box order and then item
        /// order. Boxes whose Items list is null are skipped.
        /// </summary>
        internal List<GlobalSearchEntry> GetGlobalSearchEntries()
        {
            List<GlobalSearchEntry> entries = new List<GlobalSearchEntry>();
            foreach (BoxState box in _state.Boxes)
            {
                if (box.Items == null)
                {
                    continue;
                }
                foreach (FileReference reference in box.Items)
                {
                    entries.Add(new GlobalSearchEntry { Box = box, Reference = reference });
                }
            }
            return entries;
        }

        /// <summary>
        /// Routes a search hit to the window of its box. Nothing happens if either argument is
        /// null, if the box has no window, or if that window is disposed.
        /// </summary>
        internal void RevealSearchResult(BoxState box, FileReference reference)
        {
            if (box == null || reference == null)
            {
                return;
            }
            NestWindow window;
            if (_windows.TryGetValue(box.Id, out window) && !window.IsDisposed)
            {
                window.RevealReference(reference);
            }
        }

        /// <summary>
        /// Called after a box's height changes by heightDelta; it keeps the column of boxes aligned
        /// with that box edge to edge. A window counts as part of the column when both its width
        /// and its horizontal center are within the tolerance of the source's bounds before the
        /// change.
        /// </summary>
        internal void ReflowVerticalStack(NestWindow source, Rectangle previousBounds, int heightDelta)
        {
            if (heightDelta == 0)
            {
                return;
            }
            // The tolerance is width/16, clamped to the range 12 to 40 px. For a 320 px box it is
            // 20, so a box of 330 px centered 15 px off still counts, but one centered 25 px off
            // does not.
            int alignmentTolerance = Math.Max(12, Math.Min(40, previousBounds.Width / 16));
            int sourceCenter = previousBounds.Left + previousBounds.Width / 2;

            List<NestWindow> stack = _windows.Values
                .Where(window =>
                {
                    if (window.IsDisposed || !window.Visible)
                    {
                        return false;
                    }
                    Rectangle bounds = window.Bounds;
                    int center = bounds.Left + bounds.Width / 2;
                    return Math.Abs(bounds.Width - previousBounds.Width) <= alignmentTolerance &&
                        Math.Abs(center - sourceCenter) <= alignmentTolerance;
                })
                .OrderBy(window => window.Top)
                .ToList();
            // A column with a single box has nothing to reflow.
            if (stack.Count < 2)
            {
                return;
            }

            // The topmost box stays fixed, and each following box is moved to start exactly at the
            // previous box's Bottom. Example: the first box sits at top 100 and grows by 40 to a
            // height of 290, and the second sits at 360; the expected top becomes 390, so the
            // second moves down 30. Gaps that already existed between boxes are closed the same
            // way.
            int expectedTop = stack[0].Top;
            int moved = 0;
            foreach (NestWindow window in stack)
            {
                if (window.Top != expectedTop)
                {
                    window.MoveWithVerticalStack(expectedTop - window.Top);
                    moved++;
                }
                // Reads Bottom after any move, so each shift cascades down the rest of the column.
                expectedTop = window.Bottom;
            }
            // The list refresh and debounced save happen only when at least one window actually
            // moved.
            if (moved > 0)
            {
                RefreshBoxList();
                RequestSave();
            }
        }

        /// <summary>
        /// Rebuilds every row from _state.Boxes and reselects the rows whose Id was selected
        /// before, comparing Ids case-insensitively. The status column reads hidden when the box is
        /// not Visible, and otherwise collapsed or showing. The position column shows the saved X
        /// and Y.
        /// </summary>
        public void RefreshBoxList()
        {
            if (_boxList == null)
            {
                return;
            }
            // The selected Ids are captured before Clear, because clearing the items drops the
            // selection.
            HashSet<string> selectedIds = new HashSet<string>(GetSelectedBoxIds(), StringComparer.OrdinalIgnoreCase);
            // BeginUpdate and EndUpdate suppress repainting while all rows are replaced.
            _boxList.BeginUpdate();
            _boxList.Items.Clear();
            foreach (BoxState box in _state.Boxes)
            {
                string status = box.Visible ? (box.Collapsed ? "已折叠" : "显示中") : "已隐藏";
                ListViewItem item = new ListViewItem(box.Title);
                item.SubItems.Add(box.Items.Count.ToString());
                item.SubItems.Add(status);
                item.SubItems.Add(box.X + ", " + box.Y);
                item.Tag = box.Id;
                _boxList.Items.Add(item);
                if (selectedIds.Contains(box.Id))
                {
                    item.Selected = true;
                }
            }
            _boxList.EndUpdate();
        }

        /// <summary>
        /// Shows the message in the warning or normal color and restarts the 5 s timer, so the
        /// newest message always gets its full five seconds before the default hint replaces it.
        /// </summary>
        public void ShowStatus(string message, bool warning)
        {
            _statusLabel.Text = message;
            _statusLabel.ForeColor = warning ? Color.FromArgb(168, 74, 54) : Color.FromArgb(44, 105, 79);
            _statusTimer.Stop();
            _statusTimer.Start();
        }

        /// <summary>
        /// Creates nothing on cancel or an empty name. Otherwise the box is placed by BuildNewBox,
        /// using the current box count as its cascade index. It is then registered in state and in
        /// the dictionary, shown, listed and saved immediately rather than debounced.
        /// </summary>
        private void NewBoxClicked(object sender, EventArgs e)
        {
            using (PromptDialog dialog = new PromptDialog("新建收纳盒", "给收纳盒起一个名称", "新收纳盒"))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK || dialog.ResultText.Length == 0)
                {
                    return;
                }
                BoxState state = BuildNewBox(dialog.ResultText, "#4F7CAC", _state.Boxes.Count);
                _state.Boxes.Add(state);
                NestWindow window = new NestWindow(this, state);
                _windows[state.Id] = window;
                window.ShowBox();
                RefreshBoxList();
                SaveNow();
                ShowStatus("已创建收纳盒“" + state.Title + "”。把桌面文件拖进去即可。", false);
            }
        }

        /// <summary>
        /// Handles both --new-box and Program.CreateBoxMessage. It creates a default-named box 8 px
        /// below-right of the mouse cursor, clamped inside the work area of the monitor under the
        /// cursor. Example: work area 1920x1040 at the origin, cursor at (1800, 500), box 320x250:
        /// X = max(0, min(1808, 1600)) = 1600 and Y = max(0, min(508, 790)) = 508.
        /// </summary>
        private void CreateBoxFromShell()
        {
            BoxState state = BuildNewBox("新收纳盒", "#4F7CAC", _state.Boxes.Count);
            Point cursor = Cursor.Position;
            Rectangle area = Screen.FromPoint(cursor).WorkingArea;
            state.X = Math.Max(area.Left, Math.Min(cursor.X + 8, area.Right - state.Width));
            state.Y = Math.Max(area.Top, Math.Min(cursor.Y + 8, area.Bottom - state.Height));
            _state.Boxes.Add(state);
            NestWindow window = new NestWindow(this, state);
            _windows[state.Id] = window;
            window.ShowBox();
            RefreshBoxList();
            SaveNow();
            ShowStatus("已从桌面右键菜单创建收纳盒。", false);
        }

        /// <summary>
        /// Cascades new boxes down the right side of the primary work area. X steps 28 px left in a
        /// cycle of 3 indexes, and Y steps 44 px down in a cycle of 6. Example with a 1920x1040
        /// area and index 4: X = max(20, 1920 - 360 - 28) = 1532 and Y = 60 + 4 * 44 = 236. The max
        /// keeps X at least 20 px in from the left edge on narrow screens.
        /// </summary>
        private BoxState BuildNewBox(string title, string color, int index)
        {
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            return new BoxState
            {
                Title = title,
                AccentColor = color,
                X = Math.Max(area.Left + 20, area.Right - 360 - (index % 3) * 28),
                Y = area.Top + 60 + (index % 6) * 44,
                Width = 320,
                Height = 250,
                ExpandedHeight = 250
            };
        }

        /// <summary>
        /// Sorts every listed desktop entry into a box. An entry that some box already references
        /// goes to that box; otherwise ClassifyPath picks a category, and GetOrCreateCategoryBox
        /// finds or makes the box with that title. Each AddReference that returns true is logged
        /// for undo, and the state is saved once at the end.
        /// </summary>
        private void AutoImportClicked(object sender, EventArgs e)
        {
            // Clearing first means undo covers only this run, even when this run imports nothing.
            _lastImport.Clear();
            List<string> desktopItems = GetDesktopItems();
            int imported = 0;
            foreach (string item in desktopItems)
            {
                NestWindow targetWindow = GetWindowReferencing(item);
                if (targetWindow == null)
                {
                    string category = ClassifyPath(item);
                    targetWindow = GetOrCreateCategoryBox(category);
                }
                if (targetWindow.AddReference(item))
                {
                    AddedRecord record = new AddedRecord();
                    record.BoxId = targetWindow.State.Id;
                    // The record stores the window's LastAddedPath rather than the scanned desktop
                    // path. That stored path is what UndoImportClicked later hands to
                    // RestoreReferenceToDesktop.
                    record.Path = targetWindow.LastAddedPath;
                    _lastImport.Add(record);
                    imported++;
                }
            }
            _undoButton.Enabled = _lastImport.Count > 0;
            RefreshBoxList();
            SaveNow();
            if (imported == 0)
            {
                ShowStatus("没有发现新的桌面项目，或项目已经在收纳盒中。", false);
            }
            else
            {
                ShowStatus("已分类收纳 " + imported + " 个桌面项目；这些项目已从桌面移动到收纳盒。", false);
            }
        }

        /// <summary>
        /// Lists the top-level entries of the user's desktop folder and the all-users desktop
        /// folder, skipping desktop.ini and anything marked Hidden or System. An entry whose
        /// attributes cannot be read is kept. A folder that is missing or cannot be listed
        /// contributes nothing. Duplicate full paths are dropped, ignoring case.
        /// </summary>
        private List<string> GetDesktopItems()
        {
            List<string> items = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string[] folders = new string[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
            };
            foreach (string folder in folders)
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                {
                    continue;
                }
                try
                {
                    foreach (string path in Directory.GetFileSystemEntries(folder))
                    {
                        string name = Path.GetFileName(path);
                        if (string.Equals(name, "desktop.ini", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        try
                        {
                            FileAttributes attributes = File.GetAttributes(path);
                            if ((attributes & FileAttributes.Hidden) == FileAttributes.Hidden ||
                                (attributes & FileAttributes.System) == FileAttributes.System)
                            {
                                continue;
                            }
                        }
                        catch
                        {
                        }
                        if (seen.Add(path))
                        {
                            items.Add(path);
                        }
                    }
                }
                catch
                {
                }
            }
            return items;
        }

        /// <summary>
        /// Maps a path to a category title, and that title doubles as the box name
        /// GetOrCreateCategoryBox looks for. Directories are tested first, so a folder named
        /// "photos.zip" still goes to the folder category. The extension is lowercased, so
        /// "Photo.JPG" matches ".jpg". Anything unlisted or without an extension falls to the
        /// catch-all category.
        /// </summary>
        private string ClassifyPath(string path)
        {
            if (Directory.Exists(path))
            {
                return "文件夹";
            }
            string extension = Path.GetExtension(path).ToLowerInvariant();
            if (ContainsExtension(extension, ".lnk,.url,.appref-ms"))
            {
                return "快捷入口";
            }
            if (ContainsExtension(extension, ".png,.jpg,.jpeg,.gif,.bmp,.webp,.svg,.psd,.tif,.tiff"))
            {
                return "图片素材";
            }
            if (ContainsExtension(extension, ".doc,.docx,.xls,.xlsx,.ppt,.pptx,.pdf,.txt,.md,.rtf,.csv"))
            {
                return "文档资料";
            }
            if (ContainsExtension(extension, ".zip,.7z,.rar,.tar,.gz,.bz2,.xz"))
            {
                return "压缩文件";
            }
            if (ContainsExtension(extension, ".mp4,.mkv,.avi,.mov,.wmv,.mp3,.wav,.flac,.m4a,.aac"))
            {
                return "音视频";
            }
            return "其他文件";
        }

        /// <summary>
        /// Exact match against a comma-separated list. A file with no extension yields an empty
        /// string, which never matches because none of the lists contains an empty item.
        /// </summary>
        private bool ContainsExtension(string extension, string list)
        {
            string[] values = list.Split(',');
            foreach (string value in values)
            {
                if (extension == value)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Title matching is case-insensitive, so any existing box whose name equals the category
        /// receives the items, even one the user created or renamed by hand. A new category box
        /// takes its accent color from the seven-entry palette, indexed by the current box count (9
        /// boxes gives index 2), and is shown at once.
        /// </summary>
        private NestWindow GetOrCreateCategoryBox(string category)
        {
            foreach (BoxState existing in _state.Boxes)
            {
                if (string.Equals(existing.Title, category, StringComparison.OrdinalIgnoreCase))
                {
                    return _windows[existing.Id];
                }
            }
            string[] colors = new string[] { "#397B9F", "#4C8C6B", "#A46F3F", "#765A91", "#A35454", "#547C9E", "#7A7E85" };
            BoxState state = BuildNewBox(category, colors[_state.Boxes.Count % colors.Length], _state.Boxes.Count);
            _state.Boxes.Add(state);
            NestWindow window = new NestWindow(this, state);
            _windows[state.Id] = window;
            window.ShowBox();
            return window;
        }

        /// <summary>
        /// True when any box holds a reference whose Path equals the given path, ignoring case.
        /// </summary>
        private bool IsReferencedAnywhere(string path)
        {
            foreach (BoxState box in _state.Boxes)
            {
                foreach (FileReference reference in box.Items)
                {
                    if (string.Equals(reference.Path, path, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the window of the first box, in state order, that holds the path (ignoring
        /// case). A matching box with no window entry is passed over and the search goes on. Null
        /// means no box with a window references the path.
        /// </summary>
        private NestWindow GetWindowReferencing(string path)
        {
            foreach (BoxState box in _state.Boxes)
            {
                foreach (FileReference reference in box.Items)
                {
                    if (string.Equals(reference.Path, path, StringComparison.OrdinalIgnoreCase))
                    {
                        NestWindow window;
                        if (_windows.TryGetValue(box.Id, out window))
                        {
                            return window;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Hands each recorded path back to its box's RestoreReferenceToDesktop and counts the true
        /// results. Records whose box no longer has a window are skipped. The log is cleared and
        /// the button disabled whatever the outcome, so a second undo has nothing left to do.
        /// </summary>
        private void UndoImportClicked(object sender, EventArgs e)
        {
            int restored = 0;
            foreach (AddedRecord record in _lastImport)
            {
                NestWindow window;
                if (_windows.TryGetValue(record.BoxId, out window) && window.RestoreReferenceToDesktop(record.Path))
                {
                    restored++;
                }
            }
            _lastImport.Clear();
            _undoButton.Enabled = false;
            SaveNow();
            ShowStatus("已撤销最近一次导入，共将 " + restored + " 个项目移回桌面。", false);
        }

        /// <summary>
        /// Adds up the counts that each window's RemoveMissingReferences returns, then saves once.
        /// </summary>
        private void CleanMissingClicked(object sender, EventArgs e)
        {
            int removed = 0;
            foreach (NestWindow window in _windows.Values)
            {
                removed += window.RemoveMissingReferences();
            }
            SaveNow();
            ShowStatus(removed == 0 ? "没有发现失效引用。" : "已清理 " + removed + " 个失效引用。", false);
        }

        private void ToggleAllClicked(object sender, EventArgs e)
        {
            ToggleAllBoxes();
        }

        /// <summary>
        /// Shared by the toolbar button, the tray menu and the hotkey. If any box window is
        /// visible, all are hidden; all are shown only when none is visible. With two boxes shown
        /// and one hidden, the first press hides all three and the next shows all three. The button
        /// caption is updated to match.
        /// </summary>
        private void ToggleAllBoxes()
        {
            bool anyVisible = _windows.Values.Any(window => window.Visible);
            if (anyVisible)
            {
                foreach (NestWindow window in _windows.Values)
                {
                    window.HideBox();
                }
                _toggleButton.Text = "显示全部";
                ShowStatus("全部收纳盒已隐藏。按 Ctrl + Alt + D 可恢复。", false);
            }
            else
            {
                foreach (NestWindow window in _windows.Values)
                {
                    window.ShowBox();
                }
                _toggleButton.Text = "隐藏全部";
                ShowStatus("全部收纳盒已显示。", false);
            }
            RefreshBoxList();
            SaveNow();
        }

        /// <summary>
        /// Acts only on the first selected row. It shows that box's window and refreshes the list
        /// so the status column follows.
        /// </summary>
        private void ShowSelectedBox()
        {
            string id = GetSelectedBoxId();
            if (id == null)
            {
                return;
            }
            NestWindow window;
            if (_windows.TryGetValue(id, out window))
            {
                window.ShowBox();
                RefreshBoxList();
            }
        }

        /// <summary>
        /// After the title changes, the old window is hidden and disposed, and a new NestWindow is
        /// built from the same updated BoxState under the same Id. Cancelling or entering an empty
        /// name leaves both the state and the window untouched.
        /// </summary>
        private void RenameSelectedBox()
        {
            string id = GetSelectedBoxId();
            if (id == null)
            {
                return;
            }
            BoxState state = _state.Boxes.FirstOrDefault(box => box.Id == id);
            if (state == null)
            {
                return;
            }
            using (PromptDialog dialog = new PromptDialog("重命名收纳盒", "收纳盒名称", state.Title))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK && dialog.ResultText.Length > 0)
                {
                    state.Title = dialog.ResultText;
                    NestWindow window;
                    if (_windows.TryGetValue(id, out window))
                    {
                        window.HideBox();
                        window.Dispose();
                        NestWindow replacement = new NestWindow(this, state);
                        _windows[id] = replacement;
                        replacement.ShowBox();
                    }
                    RefreshBoxList();
                    SaveNow();
                }
            }
        }

        /// <summary>
        /// Deletes every selected box after a single confirmation. For each box with a window,
        /// RestoreAllToDesktop must return true before the window is disposed and the box is
        /// removed. A false result keeps the box and is counted in a warning status. A selected box
        /// that has no window is removed from state directly.
        /// </summary>
        private void DeleteSelectedBox()
        {
            List<string> ids = GetSelectedBoxIds();
            if (ids.Count == 0)
            {
                return;
            }
            // The boxes are collected from state before the loop, so removing them from
            // _state.Boxes inside the loop does not disturb the enumeration.
            List<BoxState> boxes = _state.Boxes.Where(box => ids.Contains(box.Id)).ToList();
            if (boxes.Count == 0)
            {
                return;
            }
            string label = boxes.Count == 1 ? "收纳盒“" + boxes[0].Title + "”" : boxes.Count + " 个所选收纳盒";
            DialogResult result = MessageBox.Show("删除" + label + "？\n\n盒内的真实文件会先安全移回桌面；若遇到同名文件，会自动添加序号。",
                "批量删除收纳盒", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (result != DialogResult.OK)
            {
                return;
            }
            int removedBoxes = 0;
            int restoreFailures = 0;
            foreach (BoxState state in boxes)
            {
                NestWindow window;
                if (_windows.TryGetValue(state.Id, out window))
                {
                    if (!window.RestoreAllToDesktop())
                    {
                        restoreFailures++;
                        continue;
                    }
                    window.Hide();
                    window.Dispose();
                    _windows.Remove(state.Id);
                }
                _state.Boxes.Remove(state);
                removedBoxes++;
            }
            RefreshBoxList();
            SaveNow();
            ShowStatus("已删除 " + removedBoxes + " 个收纳盒，内容已移回桌面。" +
                (restoreFailures > 0 ? " 有 " + restoreFailures + " 个因文件占用未删除。" : string.Empty),
                restoreFailures > 0);
        }

        /// <summary>
        /// Returns the Tag Id of the first selected row, or null when nothing is selected.
        /// </summary>
        private string GetSelectedBoxId()
        {
            if (_boxList == null || _boxList.SelectedItems.Count == 0)
            {
                return null;
            }
            return _boxList.SelectedItems[0].Tag as string;
        }

        /// <summary>
        /// Returns all selected Ids in list order, skipping rows whose Tag is empty or not a
        /// string.
        /// </summary>
        private List<string> GetSelectedBoxIds()
        {
            List<string> ids = new List<string>();
            if (_boxList == null)
            {
                return ids;
            }
            foreach (ListViewItem item in _boxList.SelectedItems)
            {
                string id = item.Tag as string;
                if (!string.IsNullOrEmpty(id))
                {
                    ids.Add(id);
                }
            }
            return ids;
        }

        /// <summary>
        /// Delete removes the selected boxes (after confirmation), and Enter shows the first
        /// selected box.
        /// </summary>
        private void BoxListKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Delete)
            {
                DeleteSelectedBox();
                return;
            }
            if (e.KeyCode == Keys.Enter)
            {
                ShowSelectedBox();
            }
        }

        /// <summary>
        /// One-shot tick: stopping the timer means one burst of RequestSave calls yields one save.
        /// </summary>
        private void SaveTimerTick(object sender, EventArgs e)
        {
            _saveTimer.Stop();
            SaveNow();
        }

        /// <summary>
        /// Writes the whole state synchronously. A failure is reported as a warning with the
        /// exception message instead of being thrown. It stays silent if the status label does not
        /// exist yet.
        /// </summary>
        private void SaveNow()
        {
            try
            {
                _store.Save(_state);
            }
            catch (Exception exception)
            {
                if (_statusLabel != null)
                {
                    ShowStatus("布局保存失败：" + exception.Message, true);
                }
            }
        }

        /// <summary>
        /// Runs once the form has a handle. It registers Ctrl+Alt+D on that handle and then shows
        /// the boxes that were saved as visible. If none was saved visible, it shows all of them,
        /// so a session that ended with everything hidden still opens with boxes on screen. The
        /// --new-box and --background follow-ups are queued with BeginInvoke, so they run after
        /// Shown has finished.
        /// </summary>
        private void ManagerShown(object sender, EventArgs e)
        {
            RegisterHotKey(Handle, HOTKEY_ID, MOD_CONTROL | MOD_ALT, (uint)Keys.D);
            bool anyVisible = _windows.Values.Any(window => window.State.Visible);
            foreach (NestWindow window in _windows.Values)
            {
                if (window.State.Visible || !anyVisible)
                {
                    window.ShowBox();
                }
            }
            RefreshBoxList();
            if (_createBoxOnLaunch)
            {
                BeginInvoke(new MethodInvoker(CreateBoxFromShell));
            }
            if (_backgroundLaunch)
            {
                BeginInvoke(new MethodInvoker(delegate()
                {
                    Hide();
                    ShowInTaskbar = false;
                }));
            }
        }

        /// <summary>
        /// Intercepts two messages without passing them to the base procedure. The hotkey message,
        /// when WParam carries HOTKEY_ID, toggles all boxes. Program.CreateBoxMessage queues
        /// CreateBoxFromShell. Every other message goes to the base WndProc.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_HOTKEY && m.WParam.ToInt32() == HOTKEY_ID)
            {
                ToggleAllBoxes();
                return;
            }
            if (m.Msg == Program.CreateBoxMessage)
            {
                BeginInvoke(new MethodInvoker(CreateBoxFromShell));
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Minimizing sends the console to the tray: the form is hidden, its taskbar button is
        /// dropped and a 1.5 s balloon tip explains how to reopen it.
        /// </summary>
        private void ManagerResize(object sender, EventArgs e)
        {
            if (WindowState == FormWindowState.Minimized)
            {
                Hide();
                ShowInTaskbar = false;
                _trayIcon.ShowBalloonTip(1500, "桌面收纳站仍在运行", "双击托盘图标可以重新打开控制台。", ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// A user close before ExitApplication is cancelled and becomes a hide-to-tray. A close for
        /// any other reason, such as a Windows shutdown or Application.Exit, saves the state and
        /// lets the close proceed.
        /// </summary>
        private void ManagerFormClosing(object sender, FormClosingEventArgs e)
        {
            if (!_allowClose && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                ShowInTaskbar = false;
                ShowStatus("控制台已隐藏到托盘，收纳盒继续运行。", false);
                return;
            }
            SaveNow();
        }

        /// <summary>
        /// Brings the console back from the tray: the taskbar button returns, and the form is
        /// shown, restored from minimized and activated.
        /// </summary>
        private void ShowManager()
        {
            ShowInTaskbar = true;
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// The only path that lets the form really close. It sets _allowClose first so
        /// ManagerFormClosing does not cancel, then unregisters the hotkey, saves, closes every box
        /// window and hides the tray icon before closing the form and ending the message loop.
        /// </summary>
        private void ExitApplication()
        {
            _allowClose = true;
            UnregisterHotKey(Handle, HOTKEY_ID);
            SaveNow();
            // ToList takes a snapshot, so the loop still works if closing a window changes
            // _windows.
            foreach (NestWindow window in _windows.Values.ToList())
            {
                window.Close();
            }
            _trayIcon.Visible = false;
            Close();
            Application.Exit();
        }

        /// <summary>
        /// Writes or removes the Run entry to match the checkbox, and marks the preference as
        /// user-chosen so the constructor stops forcing startup on. On failure the checkbox is
        /// flipped back with the handler detached, so the revert does not re-enter this method and
        /// touch the registry again.
        /// </summary>
        private void StartupCheckChanged(object sender, EventArgs e)
        {
            try
            {
                SetStartupEnabled(_startupCheck.Checked);
                _state.StartupPreferenceInitialized = true;
                SaveNow();
                ShowStatus(_startupCheck.Checked ? "已启用桌面常驻：下次开机会静默显示收纳盒。" : "已关闭开机静默启动。", false);
            }
            catch (Exception exception)
            {
                _startupCheck.CheckedChanged -= StartupCheckChanged;
                _startupCheck.Checked = !_startupCheck.Checked;
                _startupCheck.CheckedChanged += StartupCheckChanged;
                ShowStatus("启动项设置失败：" + exception.Message, true);
            }
        }

        /// <summary>
        /// True only when the per-user Run key exists and holds a DesktopNest value. Any registry
        /// error reads as disabled.
        /// </summary>
        private bool IsStartupEnabled()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", false))
                {
                    return key != null && key.GetValue("DesktopNest") != null;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Enabling writes the quoted full executable path followed by --background; the quotes
        /// keep a path with spaces intact, and the flag makes the constructor start hidden.
        /// Disabling deletes the value and does not fail if it is absent. The method throws when
        /// the Run key cannot be opened, and both callers catch that.
        /// </summary>
        private static void SetStartupEnabled(bool enabled)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
            {
                if (key == null)
                {
                    throw new InvalidOperationException("无法打开启动项设置。");
                }
                if (enabled)
                {
                    string executable = Path.GetFullPath(Application.ExecutablePath).Replace('/', Path.DirectorySeparatorChar);
                    key.SetValue("DesktopNest", "\"" + executable + "\" --background");
                }
                else
                {
                    key.DeleteValue("DesktopNest", false);
                }
            }
        }

        /// <summary>
        /// Registers, under the per-user Classes key, a .desktopnest extension mapped to the
        /// DesktopNest.Box class. The extension gets a ShellNew Command that launches this
        /// executable with --new-box and the new file's path as %1. The class gets a friendly type
        /// name and the executable's first icon. The constructor rewrites these keys on every
        /// start, so the paths follow the current executable. SHChangeNotify then tells the shell
        /// that associations changed.
        /// </summary>
        private static void RegisterShellNewEntry()
        {
            string executable = Path.GetFullPath(Application.ExecutablePath).Replace('/', Path.DirectorySeparatorChar);
            using (RegistryKey extension = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.desktopnest"))
            {
                extension.SetValue(string.Empty, "DesktopNest.Box");
                using (RegistryKey shellNew = extension.CreateSubKey("ShellNew"))
                {
                    shellNew.SetValue("Command", "\"" + executable + "\" --new-box \"%1\"");
                }
            }
            using (RegistryKey type = Registry.CurrentUser.CreateSubKey(@"Software\Classes\DesktopNest.Box"))
            {
                type.SetValue(string.Empty, "收纳盒");
                type.SetValue("FriendlyTypeName", "收纳盒");
                using (RegistryKey icon = type.CreateSubKey("DefaultIcon"))
                {
                    icon.SetValue(string.Empty, "\"" + executable + "\",0");
                }
            }
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Releases the hotkey, the tray icon and both timers when disposing. UnregisterHotKey
        /// errors are ignored here, since ExitApplication may already have unregistered the hotkey
        /// before Close leads to disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    UnregisterHotKey(Handle, HOTKEY_ID);
                }
                catch
                {
                }
                if (_trayIcon != null)
                {
                    _trayIcon.Dispose();
                }
                if (_saveTimer != null)
                {
                    _saveTimer.Dispose();
                }
                if (_statusTimer != null)
                {
                    _statusTimer.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
