using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DesktopNest.Tests
{
    /// <summary>
    /// Each test starts from an empty desktop, no saved state and no Run entry, under the
    /// temporary HOME that the test command sets, and drives the forms as a user would.
    /// </summary>
    public abstract class Harness : IDisposable
    {
        protected const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        protected static readonly string Desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        protected Harness()
        {
            Assert.StartsWith(Path.GetTempPath(), Desktop);
            if (Directory.Exists(Desktop))
            {
                Directory.Delete(Desktop, true);
            }
            Directory.CreateDirectory(Desktop);
            if (Directory.Exists(StateStore.DataFolder))
            {
                Directory.Delete(StateStore.DataFolder, true);
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                key.DeleteValue("DesktopNest", false);
            }
        }

        public void Dispose()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                form.Dispose();
            }
        }

        protected static ManagerForm Start()
        {
            ManagerForm form = new ManagerForm();
            form.Show();
            Pump();
            return form;
        }

        protected static void Pump()
        {
            for (int i = 0; i < 5; i++)
            {
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Pumps messages until the condition holds or five seconds have passed, for what the
        /// window manager or another process does in its own time.
        /// </summary>
        protected static bool WaitUntil(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(50);
            }
            return condition();
        }

        protected static AppState Saved()
        {
            return new StateStore().Load();
        }

        protected static Dictionary<string, NestWindow> Windows(ManagerForm form)
        {
            return Field<Dictionary<string, NestWindow>>(form, "_windows");
        }

        protected static NestWindow Box(ManagerForm form, string title)
        {
            return Windows(form).Values.Single(window => window.State.Title == title);
        }

        /// <summary>
        /// Creates a box through the console's button and its name prompt.
        /// </summary>
        protected static NestWindow NewBox(ManagerForm form, string title)
        {
            AnswerDialog(DialogResult.OK, title);
            ClickButton(form, "＋ 新建收纳盒");
            return Box(form, title);
        }

        protected static string DesktopFile(string name)
        {
            string path = Path.Combine(Desktop, name);
            File.WriteAllText(path, name);
            return path;
        }

        protected static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        protected static object Call(object target, string name, params object[] args)
        {
            return target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
        }

        /// <summary>
        /// Raises a control's event as Windows would, through its protected On method.
        /// </summary>
        protected static void Raise(Control control, string eventName, EventArgs e)
        {
            control.GetType().GetMethod("On" + eventName, BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { e.GetType() }, null)
                .Invoke(control, new object[] { e });
        }

        protected static T Find<T>(Control parent, Func<T, bool> match) where T : Control
        {
            foreach (Control control in parent.Controls)
            {
                T found = control as T;
                if (found != null && match(found))
                {
                    return found;
                }
                found = Find(control, match);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        protected static void ClickButton(ManagerForm form, string text)
        {
            Find<Button>(form, button => button.Text == text).PerformClick();
            Pump();
        }

        protected static ListView BoxList(ManagerForm form)
        {
            return Find<ListView>(form, list => true);
        }

        protected static string Status(ManagerForm form)
        {
            return Field<Label>(form, "_statusLabel").Text;
        }

        /// <summary>
        /// Selects the rows of the given boxes in the console's list.
        /// </summary>
        protected static void Select(ManagerForm form, params string[] titles)
        {
            foreach (ListViewItem item in BoxList(form).Items)
            {
                item.Selected = titles.Contains(item.Text);
            }
        }

        protected static void ClickMenu(ToolStrip menu, string text)
        {
            menu.Items.Cast<ToolStripItem>().Single(item => item.Text == text).PerformClick();
            Pump();
        }

        /// <summary>
        /// Answers the next modal dialog once it is open: the text, if any, goes into its text
        /// field, and then it is closed with the result.
        /// </summary>
        protected static void AnswerDialog(DialogResult result, string text = null)
        {
            Timer timer = new Timer();
            timer.Interval = 50;
            timer.Tick += (sender, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal);
                if (dialog == null)
                {
                    return;
                }
                timer.Dispose();
                if (text != null)
                {
                    Find<TextBox>(dialog, box => true).Text = text;
                }
                dialog.DialogResult = result;
            };
            timer.Start();
        }
    }
}
