using System.Drawing;
using System.Windows.Forms;

namespace DesktopNest
{
    public static class AppInfo
    {
        /// <summary>
        /// The executable's associated icon, or the system's application icon where that fails.
        /// </summary>
        public static Icon LoadIcon()
        {
            try
            {
                Icon icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (icon != null)
                {
                    return icon;
                }
            }
            catch
            {
            }
            return SystemIcons.Application;
        }
    }
}
