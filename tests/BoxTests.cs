/*
 * Tests of the box windows, driven through the Harness: each test starts the console, takes its
 * seeded "待处理" box or makes more through the new-box prompt, then replays drops, clicks, key
 * presses and mouse drags by raising events through reflection. Results are read back from the
 * boxes' private controls, the console's list columns and status label, and the state file. Box
 * contents live in per-box folders named by the box Id under the data folder, so file checks
 * combine that folder with State.Id.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DesktopNest.Tests
{
    public class BoxTests : Harness
    {
        [Fact]
        public void FilesDroppedOnABoxAreMovedIntoItAndListed()
        {
            ManagerForm form = Start();
            NestWindow box = Box(form, "待处理");
            string folder = Path.Combine(Desktop, "素材");
            Directory.CreateDirectory(folder);
            // A single drop carries both a file and a folder, and both count as items, which is
            // why the list, the console's count column and the saved state all expect 2.
            Drop(box, DesktopFile("a.txt"), folder);

            Assert.Empty(Directory.GetFileSystemEntries(Desktop));
            Assert.True(File.Exists(Path.Combine(StateStore.DataFolder, box.State.Id, "a.txt")));
            Assert.True(Directory.Exists(Path.Combine(StateStore.DataFolder, box.State.Id, "素材")));
            Assert.Equal(2, Field<ListView>(box, "_itemList").Items.Count);
            Assert.Equal("2", BoxList(form).Items[0].SubItems[1].Text);
            Assert.StartsWith("已将 2 个项目移入", Status(form));
            // Saving happens after the drop returns, so the test polls the state file instead of
            // reading it once.
            Assert.True(WaitUntil(() => Saved().Boxes[0].Items.Count == 2));

            // Dropping a path that already sits in this box's folder must not add a second item;
            // the count stays at 2 and the status reports it.
            Drop(box, box.State.Items[0].Path);
            Assert.Equal(2, box.State.Items.Count);
            Assert.StartsWith("这些项目已经在", Status(form));
        }

        [Fact]
        public void ItemDroppedOnAnotherBoxEndsInThatBoxOnly()
        {
            ManagerForm form = Start();
            NestWindow first = Box(form, "待处理");
            NestWindow second = NewBox(form, "第二个");
            // AddReference moves the desktop file into the first box's folder, so the path dropped
            // below already lives in that folder.
            first.AddReference(DesktopFile("a.txt"));

            // The drop moves the file out of the first box's folder; the first box still lists it
            // until the missing-reference sweep runs.
            Drop(second, first.State.Items[0].Path);
            // What the first box does when its drag ends.
            first.RemoveMissingReferences();
            Assert.Empty(first.State.Items);
            Assert.Empty(Field<ListView>(first, "_itemList").Items);
            Assert.True(File.Exists(second.State.Items.Single().Path));
            Assert.StartsWith(Path.Combine(StateStore.DataFolder, second.State.Id), second.State.Items[0].Path);
        }

        [Fact]
        public void OpeningAnItemThatIsGoneWarns()
        {
            ManagerForm form = Start();
            NestWindow box = Box(form, "待处理");
            box.AddReference(DesktopFile("a.txt"));
            File.Delete(box.State.Items[0].Path);
            ListView items = Field<ListView>(box, "_itemList");
            items.Items[0].Selected = true;

            Raise(items, "DoubleClick", EventArgs.Empty);
            Assert.StartsWith("无法打开“a.txt”", Status(form));
            // Besides the text, the status label switches to a fixed RGB foreground colour for
            // this warning.
            Assert.Equal(Color.FromArgb(168, 74, 54), Field<Label>(form, "_statusLabel").ForeColor);
        }

        [Fact]
        public void ClosingABoxHidesItUntilItIsShownAgain()
        {
            ManagerForm form = Start();
            NestWindow box = Box(form, "待处理");
            // The close control is found by its "×" text rather than by a field name.
            Raise(Find<Label>(box, label => label.Text == "×"), "Click", EventArgs.Empty);
            // Pumping lets the hide take effect before visibility is checked.
            Pump();
            Assert.False(box.Visible);
            // Closing only hides the box; the window object must survive so the console can show
            // it again.
            Assert.False(box.IsDisposed);
            Assert.Equal("已隐藏", BoxList(form).Items[0].SubItems[2].Text);

            Select(form, "待处理");
            ClickMenu(BoxList(form).ContextMenuStrip, "显示并定位");
            Assert.True(box.Visible);
        }

        [Fact]
        public void DragEndingNearAnotherBoxSnapsToIt()
        {
            ManagerForm form = Start();
            NestWindow first = Box(form, "待处理");
            NestWindow second = NewBox(form, "第二个");
            first.Location = new Point(100, 100);
            second.Location = new Point(700, 300);
            // The snap targets are read from the screen, where the window manager moves windows in
            // its own time.
            Assert.True(WaitUntil(() => first.PointToScreen(Point.Empty) == new Point(100, 100)));

            // Ends 7 px right of the first box's right edge and 5 px below its top.
            Drag(Field<Label>(second, "_titleLabel"), 420 + 7 - 700, 100 + 5 - 300);
            // The drag moves the second box from (700, 300) by (-273, -195) to (427, 105), which
            // is within snapping range of the first box's top-right corner, so it lands on (420,
            // 100); state and the console's position column follow the snapped point.
            Assert.Equal(new Point(420, 100), second.Location);
            Assert.Equal(420, second.State.X);
            Assert.Equal(100, second.State.Y);
            Assert.Equal("420, 100", BoxList(form).Items[1].SubItems[3].Text);
        }

        [Fact]
        public void CollapsingTheTopBoxOfAColumnMovesTheOneBelow()
        {
            ManagerForm form = Start();
            NestWindow top = Box(form, "待处理");
            NestWindow below = NewBox(form, "第二个");
            top.Bounds = new Rectangle(100, 100, 320, 250);
            below.Bounds = new Rectangle(100, 350, 320, 250);
            // The bounds put the lower box directly under the top one: 100 + 250 = 350.
            Pump();
            Label collapse = Find<Label>(top, label => label.Text == "▾");

            Raise(collapse, "Click", EventArgs.Empty);
            Assert.True(top.State.Collapsed);
            // On collapse the box below moves up to sit under the collapsed top box, and its saved
            // Y follows.
            Assert.Equal(100 + top.Height, below.Top);
            Assert.Equal(below.Top, below.State.Y);
            Assert.Equal("已折叠", BoxList(form).Items[0].SubItems[2].Text);

            Raise(collapse, "Click", EventArgs.Empty);
            Assert.False(top.State.Collapsed);
            Assert.Equal(250, top.Height);
            // Expanding restores the height of 250, and the lower box returns to 350.
            Assert.Equal(350, below.Top);
        }

        [Fact]
        public void LayoutSurvivesASaveAndANewStart()
        {
            ManagerForm form = Start();
            NestWindow box = Box(form, "待处理");
            // The offsets are relative to the current location, so the title drag puts the box at
            // (200, 300) wherever it started.
            Drag(Field<Label>(box, "_titleLabel"), 200 - box.Left, 300 - box.Top);
            // The grip drag resizes the box by 40 × 60, which the width of 360 checked later
            // reflects.
            Drag(Field<Panel>(box, "_grip"), 40, 60);
            Raise(Field<Label>(box, "_titleLabel"), "DoubleClick", EventArgs.Empty);
            Assert.True(WaitUntil(() => Saved().Boxes[0].Collapsed));
            form.Dispose();
            // Disposing both windows before starting again makes the second console build its box
            // only from the saved file.
            box.Dispose();

            NestWindow again = Box(Start(), "待处理");
            // box.Height is the collapsed height read before disposal; the restored box must be
            // collapsed at the same size.
            Assert.Equal(new Rectangle(200, 300, 360, box.Height), again.Bounds);
            Assert.True(again.State.Collapsed);
            Raise(Find<Label>(again, label => label.Text == "▸"), "Click", EventArgs.Empty);
            // Expanding after a restart gives back the expanded height kept in state, including
            // the grip's growth.
            Assert.Equal(320, again.Height);
        }

        [Fact]
        public void SearchFromOneBoxRevealsTheHitInAnotherHiddenBox()
        {
            ManagerForm form = Start();
            NestWindow holder = Box(form, "待处理");
            holder.AddReference(DesktopFile("a.txt"));
            holder.AddReference(DesktopFile("季度报告.docx"));
            // The holder is collapsed and hidden so the hit click has to both show and expand it.
            Raise(Find<Label>(holder, label => label.Text == "▾"), "Click", EventArgs.Empty);
            holder.HideBox();
            NestWindow searcher = NewBox(form, "第二个");
            ListBox hits = Field<ListBox>(searcher, "_searchResults");

            Search(searcher, "报告");
            Assert.True(hits.Visible);
            // Each hit is formatted as the item name, a separator and the title of the box holding
            // it.
            Assert.Equal("季度报告.docx  ·  待处理", hits.Items.Cast<string>().Single());
            hits.SelectedIndex = 0;
            Raise(hits, "Click", EventArgs.Empty);
            Assert.True(holder.Visible);
            Assert.False(holder.State.Collapsed);
            Assert.Equal("季度报告.docx", Field<ListView>(holder, "_itemList").SelectedItems.Cast<ListViewItem>().Single().Text);
        }

        [Fact]
        public void SearchWithoutHitsOrTextChangesNothing()
        {
            ManagerForm form = Start();
            NestWindow box = Box(form, "待处理");
            box.AddReference(DesktopFile("a.txt"));
            box.HideBox();
            ListBox hits = Field<ListBox>(box, "_searchResults");

            // A search with no match leaves the results hidden and puts a message in the console's
            // status.
            Search(box, "不存在");
            Assert.False(hits.Visible);
            Assert.StartsWith("没有找到", Status(form));
            // Whitespace-only text counts as no search: nothing is shown, the hidden box stays
            // hidden and nothing is selected.
            Search(box, "  ");
            Assert.False(hits.Visible);
            Assert.False(box.Visible);
            Assert.Empty(Field<ListView>(box, "_itemList").SelectedItems);
        }

        private static void Drop(NestWindow box, params string[] paths)
        {
            // A FileDrop data object is how the list receives dragged paths.
            DataObject data = new DataObject(DataFormats.FileDrop, paths);
            ListView items = Field<ListView>(box, "_itemList");
            // Move is the only allowed effect, and the effect starts as None, so the DragEnter
            // check shows the box itself accepted the data.
            DragEventArgs e = new DragEventArgs(data, 0, 0, 0, DragDropEffects.Move, DragDropEffects.None);
            Raise(items, "DragEnter", e);
            Assert.Equal(DragDropEffects.Move, e.Effect);
            // The same event args are reused so the drop sees the effect chosen on DragEnter.
            Raise(items, "DragDrop", e);
        }

        /// <summary>
        /// Presses the left button on the control, moves the mouse by the offset and lets go.
        /// </summary>
        private static void Drag(Control control, int dx, int dy)
        {
            // All points are client coordinates of the control; the press is at (5, 5) and the
            // move and release at (5 + dx, 5 + dy), so the offset is what the window moves or
            // resizes by.
            Raise(control, "MouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
            Raise(control, "MouseMove", new MouseEventArgs(MouseButtons.Left, 0, 5 + dx, 5 + dy, 0));
            Raise(control, "MouseUp", new MouseEventArgs(MouseButtons.Left, 1, 5 + dx, 5 + dy, 0));
            // Pumping lets any moves or saves triggered by the release run before the caller
            // checks.
            Pump();
        }

        private static void Search(NestWindow box, string text)
        {
            TextBox field = Field<TextBox>(box, "_searchBox");
            // Setting the text alone does not search; Enter in the field starts it.
            field.Text = text;
            Raise(field, "KeyDown", new KeyEventArgs(Keys.Enter));
        }
    }
}
