using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace DesktopNest
{
    internal static class Program
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegisterWindowMessage(string name);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);

        /// <summary>
        /// The message that a second launch with --new-box broadcasts, so the running console
        /// creates the box.
        /// </summary>
        public static readonly int CreateBoxMessage = RegisterWindowMessage("DesktopNest.CreateBox");

        /// <summary>
        /// One console per user session: a second launch hands a --new-box request to the first
        /// and exits.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            bool createdNew;
            using (Mutex mutex = new Mutex(true, "DesktopNest.SingleInstance", out createdNew))
            {
                if (!createdNew)
                {
                    if (args.Any(arg => string.Equals(arg, "--new-box", StringComparison.OrdinalIgnoreCase)))
                    {
                        PostMessage(HWND_BROADCAST, CreateBoxMessage, IntPtr.Zero, IntPtr.Zero);
                    }
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new ManagerForm());
            }
        }
    }
}
