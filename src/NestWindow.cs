/*
 * One box on the desktop: a borderless window with a header in the box's accent color, a search
 * field and the list of the items it holds. Files dropped on it are moved into the box's own
 * folder beside the saved state, and items dragged out leave it once their files have gone. Every
 * change to the box's items or layout is reported back to the console through RefreshBoxList and
 * RequestSave, and the header and the corner grip move, snap, resize and fold the box by tracking
 * the mouse in this window's own code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace DesktopNest
{
    public class NestWindow : Form
    {
        private const int HeaderHeight = 38;
        /// <summary>
        /// While the box is dragged, an edge this close to an edge of another visible box snaps to
        /// it.
        /// </summary>
        private const int SnapDistance = 12;
        private const int MinimumWidth = 220;
        private const int MinimumHeight = 140;

        private readonly ManagerForm _manager;
        private readonly Label _titleLabel;
        private readonly Label _collapseButton;
        private readonly TextBox _searchBox;
        private readonly ListBox _searchResults;
        private readonly SmoothListView _itemList;
        private readonly ImageList _icons;
        private readonly Panel _grip;
        /// <summary>
        /// The hits of the last search, in the order of the rows of _searchResults.
        /// </summary>
        private readonly List<GlobalSearchEntry> _searchHits;
        /// <summary>
        /// Where the mouse was pressed on the title or the grip, in that control's coordinates.
        /// </summary>
        private Point _pressPoint;
        /// <summary>
        /// The window's bounds when the grip was pressed, which the column reflows from.
        /// </summary>
        private Rectangle _pressBounds;
        private bool _moving;
        private bool _resizing;

        public NestWindow(ManagerForm manager, BoxState state)
        {
            _manager = manager;
            State = state;
            _searchHits = new List<GlobalSearchEntry>();

            Text = state.Title;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Bounds = new Rectangle(state.X, state.Y, state.Width, state.Height);
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Regular);

            Color accent = Color.FromArgb(79, 124, 172);
            try
            {
                accent = ColorTranslator.FromHtml(state.AccentColor);
            }
            catch
            {
            }

            _icons = new ImageList();
            _icons.ColorDepth = ColorDepth.Depth32Bit;
            _icons.ImageSize = new Size(16, 16);

            _itemList = new SmoothListView();
            _itemList.Dock = DockStyle.Fill;
            _itemList.View = View.List;
            _itemList.BorderStyle = BorderStyle.None;
            _itemList.SmallImageList = _icons;
            _itemList.MultiSelect = true;
            _itemList.HideSelection = false;
            _itemList.AllowDrop = true;
            _itemList.DragEnter += ItemListDragEnter;
            _itemList.DragDrop += ItemListDragDrop;
            _itemList.ItemDrag += ItemListItemDrag;
            _itemList.DoubleClick += (sender, e) => OpenSelectedItems();
            _itemList.KeyDown += ItemListKeyDown;
            Controls.Add(_itemList);

            _searchResults = new ListBox();
            _searchResults.Dock = DockStyle.Top;
            _searchResults.Height = 96;
            _searchResults.Visible = false;
            _searchResults.Click += (sender, e) => RevealSelectedHit();
            Controls.Add(_searchResults);

            _searchBox = new TextBox();
            _searchBox.Dock = DockStyle.Top;
            _searchBox.BorderStyle = BorderStyle.FixedSingle;
            _searchBox.KeyDown += SearchBoxKeyDown;
            Controls.Add(_searchBox);

            Panel header = new Panel();
            header.Dock = DockStyle.Top;
            header.Height = HeaderHeight;
            header.BackColor = accent;
            Controls.Add(header);

            // The title fills the header, so it is the handle that moves the box; the two buttons
            // docked right take their strips first.
            _titleLabel = new Label();
            _titleLabel.Text = state.Title;
            _titleLabel.Dock = DockStyle.Fill;
            _titleLabel.TextAlign = ContentAlignment.MiddleLeft;
            _titleLabel.Padding = new Padding(10, 0, 0, 0);
            _titleLabel.ForeColor = Color.White;
            _titleLabel.Font = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold);
            _titleLabel.Cursor = Cursors.SizeAll;
            _titleLabel.MouseDown += TitleMouseDown;
            _titleLabel.MouseMove += TitleMouseMove;
            _titleLabel.MouseUp += TitleMouseUp;
            _titleLabel.DoubleClick += (sender, e) => ToggleCollapse();
            header.Controls.Add(_titleLabel);

            _collapseButton = CreateHeaderButton(state.Collapsed ? "▸" : "▾");
            _collapseButton.Click += (sender, e) => ToggleCollapse();
            header.Controls.Add(_collapseButton);

            Label closeButton = CreateHeaderButton("×");
            closeButton.Click += (sender, e) => Close();
            header.Controls.Add(closeButton);
            _titleLabel.BringToFront();

            _grip = new Panel();
            _grip.Size = new Size(14, 14);
            _grip.Location = new Point(ClientSize.Width - _grip.Width, ClientSize.Height - _grip.Height);
            _grip.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _grip.BackColor = ControlPaint.Light(accent, 0.6f);
            _grip.Cursor = Cursors.SizeNWSE;
            _grip.Visible = !state.Collapsed;
            _grip.MouseDown += GripMouseDown;
            _grip.MouseMove += GripMouseMove;
            _grip.MouseUp += GripMouseUp;
            Controls.Add(_grip);
            _grip.BringToFront();

            FormClosing += NestWindowClosing;
            RefreshItems();
        }

        public BoxState State { get; private set; }

        /// <summary>
        /// The path inside the box's folder of the item that AddReference moved in last.
        /// </summary>
        public string LastAddedPath { get; private set; }

        public void ShowBox()
        {
            State.Visible = true;
            Show();
            BringToFront();
        }

        public void HideBox()
        {
            State.Visible = false;
            Hide();
        }

        /// <summary>
        /// Moves the file or folder into this box's folder, numbering the name on a clash, and
        /// holds it there. False, with nothing changed, when the path is gone, when this box
        /// already holds it or when the move fails.
        /// </summary>
        public bool AddReference(string path)
        {
            if (!IsOnDisk(path) || FindReference(path) != null)
            {
                return false;
            }
            string target;
            try
            {
                string folder = Path.Combine(StateStore.DataFolder, State.Id);
                Directory.CreateDirectory(folder);
                target = MoveToFolder(path, folder);
            }
            catch (Exception exception)
            {
                _manager.ShowStatus("无法移入“" + Path.GetFileName(path) + "”：" + exception.Message, true);
                return false;
            }
            State.Items.Add(new FileReference { Path = target });
            LastAddedPath = target;
            ItemsChanged();
            return true;
        }

        /// <summary>
        /// Moves a held item back to the user's desktop, numbering the name on a clash, and lets it
        /// go. An item whose file is gone is let go too, but gives false.
        /// </summary>
        public bool RestoreReferenceToDesktop(string path)
        {
            FileReference reference = FindReference(path);
            if (reference == null)
            {
                return false;
            }
            bool exists = IsOnDisk(reference.Path);
            if (exists)
            {
                try
                {
                    string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    Directory.CreateDirectory(desktop);
                    MoveToFolder(reference.Path, desktop);
                }
                catch (Exception exception)
                {
                    _manager.ShowStatus("无法移回“" + Path.GetFileName(reference.Path) + "”：" + exception.Message, true);
                    return false;
                }
            }
            State.Items.Remove(reference);
            ItemsChanged();
            return exists;
        }

        /// <summary>
        /// True when every item went back to the desktop and the box is empty.
        /// </summary>
        public bool RestoreAllToDesktop()
        {
            foreach (FileReference reference in State.Items.ToList())
            {
                RestoreReferenceToDesktop(reference.Path);
            }
            return State.Items.Count == 0;
        }

        /// <summary>
        /// Lets go of the items whose file or folder is no longer at its path and returns how many.
        /// </summary>
        public int RemoveMissingReferences()
        {
            int removed = State.Items.RemoveAll(reference => !IsOnDisk(reference.Path));
            if (removed > 0)
            {
                ItemsChanged();
            }
            return removed;
        }

        /// <summary>
        /// Shows the box, unfolded, with the item selected and scrolled into view.
        /// </summary>
        public void RevealReference(FileReference reference)
        {
            ShowBox();
            if (State.Collapsed)
            {
                ToggleCollapse();
            }
            _itemList.SelectedItems.Clear();
            foreach (ListViewItem item in _itemList.Items)
            {
                if (item.Tag == reference)
                {
                    item.Selected = true;
                    item.Focused = true;
                    item.EnsureVisible();
                }
            }
            _manager.RefreshBoxList();
            Activate();
            _itemList.Focus();
        }

        /// <summary>
        /// Moves the box down by offset, or up when it is negative, as its column reflows.
        /// </summary>
        public void MoveWithVerticalStack(int offset)
        {
            Top += offset;
            State.Y = Top;
        }

        private Label CreateHeaderButton(string text)
        {
            Label button = new Label();
            button.Text = text;
            button.Dock = DockStyle.Right;
            button.Width = 32;
            button.TextAlign = ContentAlignment.MiddleCenter;
            button.ForeColor = Color.White;
            button.Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold);
            button.Cursor = Cursors.Hand;
            return button;
        }

        /// <summary>
        /// True when a file or a folder is at the path.
        /// </summary>
        private static bool IsOnDisk(string path)
        {
            return File.Exists(path) || Directory.Exists(path);
        }

        private FileReference FindReference(string path)
        {
            return State.Items.FirstOrDefault(reference => string.Equals(reference.Path, path, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Moves a file or folder into the folder under its own name, or as "名称 (2).txt" and so
        /// on when that name is taken, and returns the new path.
        /// </summary>
        private static string MoveToFolder(string path, string folder)
        {
            string name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            string target = Path.Combine(folder, name);
            for (int number = 2; IsOnDisk(target); number++)
            {
                target = Path.Combine(folder, Path.GetFileNameWithoutExtension(name) + " (" + number + ")" + Path.GetExtension(name));
            }
            if (Directory.Exists(path))
            {
                Directory.Move(path, target);
            }
            else
            {
                File.Move(path, target);
            }
            return target;
        }

        private void ItemsChanged()
        {
            RefreshItems();
            _manager.RefreshBoxList();
        }

        private void RefreshItems()
        {
            _itemList.BeginUpdate();
            _itemList.Items.Clear();
            foreach (FileReference reference in State.Items)
            {
                if (!_icons.Images.ContainsKey(reference.Path))
                {
                    Icon icon = SystemIcons.WinLogo;
                    try
                    {
                        icon = Icon.ExtractAssociatedIcon(reference.Path) ?? icon;
                    }
                    catch
                    {
                    }
                    _icons.Images.Add(reference.Path, icon);
                }
                ListViewItem item = new ListViewItem(Path.GetFileName(reference.Path), reference.Path);
                item.Tag = reference;
                _itemList.Items.Add(item);
            }
            _itemList.EndUpdate();
        }

        private void ItemListDragEnter(object sender, DragEventArgs e)
        {
            e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Move : DragDropEffects.None;
        }

        /// <summary>
        /// Moves every dropped file or folder into the box and says how many were taken.
        /// </summary>
        private void ItemListDragDrop(object sender, DragEventArgs e)
        {
            string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths == null)
            {
                return;
            }
            int taken = paths.Count(AddReference);
            _manager.RequestSave();
            if (taken > 0)
            {
                _manager.ShowStatus("已将 " + taken + " 个项目移入收纳盒“" + State.Title + "”。", false);
            }
            else if (paths.All(path => FindReference(path) != null))
            {
                _manager.ShowStatus("这些项目已经在收纳盒“" + State.Title + "”中。", false);
            }
        }

        /// <summary>
        /// Drags the selected items out as files. Whatever the drop moved away, to a folder or to
        /// another box, has left its path, and the box lets it go when the drag ends.
        /// </summary>
        private void ItemListItemDrag(object sender, ItemDragEventArgs e)
        {
            string[] paths = _itemList.SelectedItems.Cast<ListViewItem>().Select(item => ((FileReference)item.Tag).Path).ToArray();
            if (paths.Length == 0)
            {
                return;
            }
            _itemList.DoDragDrop(new DataObject(DataFormats.FileDrop, paths), DragDropEffects.Move);
            RemoveMissingReferences();
            _manager.RequestSave();
        }

        private void ItemListKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                OpenSelectedItems();
            }
        }

        /// <summary>
        /// Opens each selected item with the shell; a failure is a warning in the status.
        /// </summary>
        private void OpenSelectedItems()
        {
            foreach (ListViewItem item in _itemList.SelectedItems)
            {
                string path = ((FileReference)item.Tag).Path;
                try
                {
                    if (!IsOnDisk(path))
                    {
                        throw new FileNotFoundException("文件已不存在。", path);
                    }
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                }
                catch (Exception exception)
                {
                    _manager.ShowStatus("无法打开“" + item.Text + "”：" + exception.Message, true);
                }
            }
        }

        private void SearchBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter)
            {
                return;
            }
            e.SuppressKeyPress = true;
            string text = _searchBox.Text.Trim();
            _searchHits.Clear();
            _searchResults.Items.Clear();
            if (text.Length > 0)
            {
                foreach (GlobalSearchEntry entry in _manager.GetGlobalSearchEntries())
                {
                    string name = Path.GetFileName(entry.Reference.Path);
                    if (name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _searchHits.Add(entry);
                        _searchResults.Items.Add(name + "  ·  " + entry.Box.Title);
                    }
                }
                if (_searchHits.Count == 0)
                {
                    _manager.ShowStatus("没有找到名称包含“" + text + "”的项目。", false);
                }
            }
            _searchResults.Visible = _searchHits.Count > 0;
        }

        private void RevealSelectedHit()
        {
            int index = _searchResults.SelectedIndex;
            if (index >= 0 && index < _searchHits.Count)
            {
                _manager.RevealSearchResult(_searchHits[index].Box, _searchHits[index].Reference);
            }
        }

        /// <summary>
        /// Folds the box to its header or unfolds it to ExpandedHeight, and lets the column below
        /// close up or make room.
        /// </summary>
        private void ToggleCollapse()
        {
            Rectangle previous = Bounds;
            if (State.Collapsed)
            {
                Height = State.ExpandedHeight;
            }
            else
            {
                State.ExpandedHeight = Height;
                Height = HeaderHeight;
            }
            State.Collapsed = !State.Collapsed;
            State.Height = Height;
            _grip.Visible = !State.Collapsed;
            _collapseButton.Text = State.Collapsed ? "▸" : "▾";
            _manager.ReflowVerticalStack(this, previous, Height - previous.Height);
            _manager.RefreshBoxList();
            _manager.RequestSave();
        }

        private void TitleMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && e.Clicks == 1)
            {
                _moving = true;
                _pressPoint = e.Location;
            }
        }

        /// <summary>
        /// Follows the mouse, then snaps each axis to the first edge of another visible box that
        /// lies within SnapDistance: left to its right or left, right to its left or right, and
        /// the same for top and bottom.
        /// </summary>
        private void TitleMouseMove(object sender, MouseEventArgs e)
        {
            if (!_moving)
            {
                return;
            }
            Rectangle proposed = new Rectangle(Left + e.X - _pressPoint.X, Top + e.Y - _pressPoint.Y, Width, Height);
            int? dx = null;
            int? dy = null;
            foreach (Rectangle target in _manager.GetSnapTargetBounds(this))
            {
                dx = dx ?? SnapOffset(proposed.Left, proposed.Right, target.Left, target.Right);
                dy = dy ?? SnapOffset(proposed.Top, proposed.Bottom, target.Top, target.Bottom);
            }
            proposed.Offset(dx ?? 0, dy ?? 0);
            Location = proposed.Location;
        }

        private static int? SnapOffset(int start, int end, int targetStart, int targetEnd)
        {
            foreach (int offset in new int[] { targetEnd - start, targetStart - start, targetStart - end, targetEnd - end })
            {
                if (Math.Abs(offset) <= SnapDistance)
                {
                    return offset;
                }
            }
            return null;
        }

        private void TitleMouseUp(object sender, MouseEventArgs e)
        {
            if (!_moving)
            {
                return;
            }
            _moving = false;
            State.X = Left;
            State.Y = Top;
            _manager.RefreshBoxList();
            _manager.RequestSave();
        }

        private void GripMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                _resizing = true;
                _pressPoint = e.Location;
                _pressBounds = Bounds;
            }
        }

        /// <summary>
        /// The grip follows the corner, so the mouse's offset from the press point inside it is
        /// the change in size.
        /// </summary>
        private void GripMouseMove(object sender, MouseEventArgs e)
        {
            if (_resizing)
            {
                Size = new Size(Math.Max(MinimumWidth, Width + e.X - _pressPoint.X), Math.Max(MinimumHeight, Height + e.Y - _pressPoint.Y));
            }
        }

        private void GripMouseUp(object sender, MouseEventArgs e)
        {
            if (!_resizing)
            {
                return;
            }
            _resizing = false;
            State.Width = Width;
            State.Height = Height;
            State.ExpandedHeight = Height;
            _manager.ReflowVerticalStack(this, _pressBounds, Height - _pressBounds.Height);
            _manager.RefreshBoxList();
            _manager.RequestSave();
        }

        /// <summary>
        /// A user's close hides the box instead; only the console's exit really closes it.
        /// </summary>
        private void NestWindowClosing(object sender, FormClosingEventArgs e)
        {
            if (!_manager.IsExiting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                HideBox();
                _manager.RefreshBoxList();
                _manager.RequestSave();
            }
        }
    }
}
