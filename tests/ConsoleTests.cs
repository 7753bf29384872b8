/*
 * Tests of the console window and its links to the desktop, the registry and the tray. Each test
 * starts from the Harness's empty desktop, state and Run entry, then drives the console through
 * its buttons, list, context menus, tray menu and window messages. Dialogs are answered by a timer
 * armed before the click that opens them, because the modal prompt blocks the click until it
 * closes. Checks read the boxes, the list columns, the status label, the saved state file and the
 * current user's registry. The last test runs the built program as a separate process on a virtual
 * display and reads the mapped state of its windows.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace DesktopNest.Tests
{
    public class ConsoleTests : Harness
    {
        [Fact]
        public void FirstStartSeedsPendingBoxAndTheNextStartBringsItBack()
        {
            ManagerForm form = Start();
            NestWindow box = Box(form, "待处理");
            Assert.True(box.Visible);
            Assert.Equal("待处理", BoxList(form).Items[0].Text);
            string id = box.State.Id;
            // Moving the box before saving makes the restored Top a real check that the position
            // was stored, not a default.
            box.MoveWithVerticalStack(40);
            // SaveNow is private and called through reflection so the file is written before the
            // form goes away.
            Call(form, "SaveNow");
            form.Dispose();

            ManagerForm again = Start();
            NestWindow restored = Windows(again).Values.Single();
            Assert.Equal(id, restored.State.Id);
            Assert.Equal(box.Top, restored.Top);
            Assert.True(restored.Visible);
        }

        [Fact]
        public void NewBoxTakesTheNameFromThePrompt()
        {
            ManagerForm form = Start();
            // The prompt text has leading and trailing spaces; the box must be named with the
            // trimmed text.
            AnswerDialog(DialogResult.OK, "  项目资料 ");
            ClickButton(form, "＋ 新建收纳盒");
            Assert.True(Box(form, "项目资料").Visible);
            Assert.Contains(Saved().Boxes, box => box.Title == "项目资料");
            Assert.Equal(2, BoxList(form).Items.Count);
        }

        [Fact]
        public void CancelledOrEmptyNameCreatesNothing()
        {
            ManagerForm form = Start();
            AnswerDialog(DialogResult.Cancel, "不要");
            ClickButton(form, "＋ 新建收纳盒");
            // A whitespace-only name is treated like a cancel.
            AnswerDialog(DialogResult.OK, "   ");
            ClickButton(form, "＋ 新建收纳盒");
            Assert.Single(Windows(form));
            // Only the seeded box exists in both the windows and the saved file after the two
            // attempts.
            Assert.Single(Saved().Boxes);
        }

        [Fact]
        public void SortMovesDesktopItemsIntoCategoryBoxesAndUndoPutsThemBack()
        {
            string note = DesktopFile("会议记录.txt");
            string photo = DesktopFile("合影.JPG");
            string folder = Path.Combine(Desktop, "旧项目");
            Directory.CreateDirectory(folder);
            // The desktop entries are made before Start so the sort sees them.
            ManagerForm form = Start();

            ClickButton(form, "分类收纳桌面");
            Assert.Empty(Directory.GetFileSystemEntries(Desktop));
            Assert.Single(Box(form, "文档资料").State.Items);
            // The upper-case .JPG extension still counts as an image.
            Assert.True(File.Exists(Box(form, "图片素材").State.Items.Single().Path));
            Assert.True(Directory.Exists(Box(form, "文件夹").State.Items.Single().Path));
            // Four boxes: the seeded one plus one per category used by the three entries.
            Assert.Equal(4, Saved().Boxes.Count);

            ClickButton(form, "撤销最近导入");
            Assert.True(File.Exists(note) && File.Exists(photo) && Directory.Exists(folder));
            Assert.All(Windows(form).Values, window => Assert.Empty(window.State.Items));
            Assert.All(Saved().Boxes, box => Assert.Empty(box.Items));
            // Once the last import is undone, the undo button is disabled until another import.
            Assert.False(Find<Button>(form, button => button.Text == "撤销最近导入").Enabled);
        }

        [Fact]
        public void ClassifyPathPicksTheCategory()
        {
            ManagerForm form = Start();
            string folder = Path.Combine(Desktop, "photos.zip");
            // A directory named like an archive is still sorted as a folder, so it has to exist on
            // disk for the check to apply.
            Directory.CreateDirectory(folder);
            Assert.Equal("文件夹", Call(form, "ClassifyPath", folder));
            // The remaining paths do not exist and are sorted by extension alone, regardless of
            // case, with no extension falling into the catch-all category.
            Assert.Equal("快捷入口", Call(form, "ClassifyPath", "/x/浏览器.lnk"));
            Assert.Equal("图片素材", Call(form, "ClassifyPath", "/x/Photo.JPG"));
            Assert.Equal("文档资料", Call(form, "ClassifyPath", "/x/报告.pdf"));
            Assert.Equal("压缩文件", Call(form, "ClassifyPath", "/x/备份.7z"));
            Assert.Equal("音视频", Call(form, "ClassifyPath", "/x/歌.mp3"));
            Assert.Equal("其他文件", Call(form, "ClassifyPath", "/x/Makefile"));
        }

        [Fact]
        public void CleanMissingDropsItemsWhoseFilesAreGone()
        {
            ManagerForm form = Start();
            NestWindow box = Box(form, "待处理");
            box.AddReference(DesktopFile("a.txt"));
            box.AddReference(DesktopFile("b.txt"));
            // Only the first item's file is removed, so one item must survive the cleanup.
            File.Delete(box.State.Items[0].Path);

            ClickButton(form, "清理失效项目");
            Assert.Equal("b.txt", Path.GetFileName(Saved().Boxes[0].Items.Single().Path));
            Assert.Equal("1", BoxList(form).Items[0].SubItems[1].Text);
        }

        [Fact]
        public void HideAndShowAllFromButtonTrayAndHotkey()
        {
            ManagerForm form = Start();
            NestWindow box = Box(form, "待处理");
            ClickButton(form, "隐藏全部");
            Assert.False(box.Visible);
            Assert.False(Saved().Boxes[0].Visible);

            // The tray item toggles, so after everything was hidden it shows the box again.
            ClickMenu(Field<NotifyIcon>(form, "_trayIcon").ContextMenuStrip, "隐藏/显示全部");
            Assert.True(box.Visible);

            // Message 0x0312 is the Windows WM_HOTKEY message; the wParam holds the id the form
            // checks for, and sending it toggles the boxes hidden again.
            Message hotkey = Message.Create(form.Handle, 0x0312, new IntPtr(0xDD01), IntPtr.Zero);
            Call(form, "WndProc", hotkey);
            Assert.False(box.Visible);
            Assert.Equal("已隐藏", BoxList(form).Items[0].SubItems[2].Text);
        }

        [Fact]
        public void ShowBoxFromListByDoubleClickEnterAndMenu()
        {
            ManagerForm form = Start();
            NestWindow box = Box(form, "待处理");
            ListView list = BoxList(form);
            // Each of the three ways below acts on the selected row, so the row is selected once
            // up front.
            Select(form, "待处理");

            box.HideBox();
            Raise(list, "DoubleClick", EventArgs.Empty);
            Assert.True(box.Visible);
            box.HideBox();
            Raise(list, "KeyDown", new KeyEventArgs(Keys.Enter));
            Assert.True(box.Visible);
            box.HideBox();
            ClickMenu(list.ContextMenuStrip, "显示并定位");
            Assert.True(box.Visible);
            Assert.Equal("显示中", list.Items[0].SubItems[2].Text);
        }

        [Fact]
        public void RenameKeepsTheBoxAndItsItems()
        {
            ManagerForm form = Start();
            Box(form, "待处理").AddReference(DesktopFile("a.txt"));
            Select(form, "待处理");
            AnswerDialog(DialogResult.OK, "本周");
            // The rename is done through the list's context menu, with the prompt answered by the
            // armed timer.
            ClickMenu(BoxList(form).ContextMenuStrip, "重命名");

            NestWindow renamed = Box(form, "本周");
            Assert.True(renamed.Visible);
            Assert.Equal("本周", renamed.Text);
            Assert.Equal("本周", BoxList(form).Items[0].Text);
            Assert.Single(Saved().Boxes.Single(box => box.Title == "本周").Items);
        }

        [Fact]
        public void DeleteBoxesPutsTheirContentsBackOnTheDesktopNumberingClashes()
        {
            ManagerForm form = Start();
            Box(form, "待处理").AddReference(DesktopFile("a.txt"));
            NewBox(form, "第二个").AddReference(DesktopFile("b.txt"));
            // A new a.txt is created on the desktop after the first one was moved into a box, so
            // returning the box's a.txt clashes.
            DesktopFile("a.txt");

            Select(form, "待处理", "第二个");
            // The deletion asks for confirmation, which this answers with OK.
            AnswerDialog(DialogResult.OK);
            Raise(BoxList(form), "KeyDown", new KeyEventArgs(Keys.Delete));
            Assert.Empty(Windows(form));
            Assert.Empty(Saved().Boxes);
            // The clashing file comes back as "a (2).txt" while the desktop's own a.txt keeps its
            // name.
            Assert.Equal(new[] { "a (2).txt", "a.txt", "b.txt" }, Directory.GetFiles(Desktop).Select(Path.GetFileName).OrderBy(name => name));
            Assert.Equal("a.txt", File.ReadAllText(Path.Combine(Desktop, "a (2).txt")));
        }

        [Fact]
        public void StartupCheckboxWritesAndRemovesTheRunEntry()
        {
            ManagerForm form = Start();
            CheckBox check = Find<CheckBox>(form, box => true);
            // On first start the checkbox is on and the Run value points at the program followed
            // by --background.
            Assert.True(check.Checked);
            Assert.EndsWith("\" --background", RunValue());

            check.Checked = false;
            Assert.Null(RunValue());
            // Unchecking records that the startup preference was set, so the next start keeps it
            // off rather than applying the first-start default.
            Assert.True(Saved().StartupPreferenceInitialized);
            form.Dispose();
            Assert.False(Find<CheckBox>(Start(), box => true).Checked);
        }

        [Fact]
        public void StartupCheckboxRevertsWhenTheRunKeyIsMissing()
        {
            // Removing the whole Run key makes writing the startup entry fail.
            Registry.CurrentUser.DeleteSubKeyTree(RunKey);
            try
            {
                ManagerForm form = Start();
                CheckBox check = Find<CheckBox>(form, box => true);
                Assert.False(check.Checked);
                Assert.False(Saved().StartupPreferenceInitialized);
                check.Checked = true;
                // When the registry write fails, the checkbox reverts to unchecked and the status
                // reports the failure.
                Assert.False(check.Checked);
                Assert.StartsWith("启动项设置失败", Status(form));
            }
            finally
            {
                // The key is recreated even when an assertion fails, so later tests can open it
                // again.
                Registry.CurrentUser.CreateSubKey(RunKey).Close();
            }
        }

        [Fact]
        public void ShellNewEntryAndCreateBoxMessageMakeANewBox()
        {
            ManagerForm form = Start();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.desktopnest\ShellNew"))
            {
                // Start registers a ShellNew command that runs the program with --new-box and the
                // new file's path.
                Assert.Contains("\" --new-box \"%1\"", (string)key.GetValue("Command"));
            }
            // The create-box message is sent straight to WndProc, as if another instance had sent
            // it.
            Call(form, "WndProc", Message.Create(form.Handle, Program.CreateBoxMessage, IntPtr.Zero, IntPtr.Zero));
            // Pumping lets any work the message handler queued run before the new box is looked
            // up.
            Pump();
            Assert.True(Box(form, "新收纳盒").Visible);
            // The new box is saved next to the seeded one.
            Assert.Equal(2, Saved().Boxes.Count);
        }

        [Fact]
        public void TrayKeepsTheConsoleAndExitEndsTheProgram()
        {
            ManagerForm form = Start();
            NestWindow box = Box(form, "待处理");
            // Closing the console only hides it to the tray; the form is not disposed.
            form.Close();
            Pump();
            Assert.False(form.Visible);
            Assert.False(form.IsDisposed);
            ContextMenuStrip tray = Field<NotifyIcon>(form, "_trayIcon").ContextMenuStrip;
            ClickMenu(tray, "打开控制台");
            Assert.True(form.Visible);

            form.WindowState = FormWindowState.Minimized;
            // Minimizing also hides the console, but only once the window state change is
            // processed, hence the polling.
            Assert.True(WaitUntil(() => !form.Visible));

            ClickMenu(tray, "退出");
            Assert.True(form.IsDisposed);
            Assert.True(box.IsDisposed);
            // Exit disposes the console and every box but leaves the saved boxes marked visible,
            // so they show on the next start.
            Assert.True(Saved().Boxes[0].Visible);
        }

        /// <summary>
        /// Starts the program as the Run entry and the ShellNew command would, on a display of its
        /// own without a window manager, and reads which of its windows are on screen.
        /// </summary>
        [Fact]
        public void BackgroundStartWithNewBoxShowsOnlyTheBoxes()
        {
            // A separate HOME keeps this process's settings and state apart from the test's own.
            string home = Path.Combine(Path.GetDirectoryName(Desktop), "background-start");
            // The folder stands for the Run key in Mono's file-based registry, so the program can
            // write its startup entry there.
            Directory.CreateDirectory(Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run"));
            // The program starts in the background with --new-box; the loop waits up to 100 × 0.1
            // s for the new box to reach the state file, then after one more second xwininfo
            // prints the map state of the console and both boxes, and the program is killed.
            string script = "mono \"$0\" --background --new-box & " +
                "for i in $(seq 100); do grep -qs 新收纳盒 \"$HOME/.config/DesktopNest/state.xml\" && break; sleep 0.1; done; sleep 1; " +
                "xwininfo -name 桌面收纳站 | grep Map; xwininfo -name 待处理 | grep Map; xwininfo -name 新收纳盒 | grep Map; kill $!";
            // The assembly path is passed after the script, where bash exposes it as $0.
            ProcessStartInfo info = new ProcessStartInfo("xvfb-run", "-a bash -c '" + script + "' \"" + typeof(ManagerForm).Assembly.Location + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["HOME"] = home;
            using (Process process = Process.Start(info))
            {
                string[] states = process.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                // Each grep line is split at the colon, so only the state is compared: the console
                // unmapped, both boxes viewable.
                Assert.Equal(new[] { "IsUnMapped", "IsViewable", "IsViewable" }, states.Select(line => line.Split(':')[1].Trim()));
            }
        }

        private static string RunValue()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                // Returns null when the program's value is absent from the Run key.
                return key.GetValue("DesktopNest") as string;
            }
        }
    }
}
