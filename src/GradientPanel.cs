/*
 * Paints the panel background as a vertical blend of ColorTop into ColorBottom, redrawn whole on
 * every resize.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DesktopNest
{
    /// <summary>
    /// A panel filled with a vertical gradient from ColorTop to ColorBottom.
    /// </summary>
    public class GradientPanel : Panel
    {
        public GradientPanel()
        {
            DoubleBuffered = true;
            // The gradient stretches over the full client area, so each resize must repaint it
            // entirely.
            ResizeRedraw = true;
        }

        public Color ColorTop { get; set; }

        public Color ColorBottom { get; set; }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // A gradient brush cannot be built over an empty rectangle, so a zero-size panel
            // paints nothing.
            if (ClientRectangle.Width == 0 || ClientRectangle.Height == 0)
            {
                return;
            }
            using (LinearGradientBrush brush = new LinearGradientBrush(ClientRectangle, ColorTop, ColorBottom, LinearGradientMode.Vertical))
            {
                e.Graphics.FillRectangle(brush, ClientRectangle);
            }
        }
    }
}
