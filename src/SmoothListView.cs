using System.Windows.Forms;

namespace DesktopNest
{
    /// <summary>
    /// A ListView that paints into a buffer, so rebuilding its rows does not flicker.
    /// </summary>
    public class SmoothListView : ListView
    {
        public SmoothListView()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        }
    }
}
