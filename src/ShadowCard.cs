using System.Drawing;
using System.Windows.Forms;

namespace DesktopNest
{
    /// <summary>
    /// A white card with a soft shadow round its child. The child fills the card inside the
    /// padding, and the shadow is painted in that margin.
    /// </summary>
    public class ShadowCard : Panel
    {
        private const int ShadowSize = 6;

        public ShadowCard()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            Padding = new Padding(ShadowSize);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Rectangle card = new Rectangle(ShadowSize, ShadowSize, Width - 2 * ShadowSize, Height - 2 * ShadowSize);
            // Each ring lies one pixel further out and lighter, so the edge fades into the page.
            for (int ring = ShadowSize; ring > 0; ring--)
            {
                using (Pen pen = new Pen(Color.FromArgb(36 / ring, 30, 40, 90)))
                {
                    Rectangle bounds = card;
                    bounds.Inflate(ring, ring);
                    bounds.Offset(0, ring / 2);
                    e.Graphics.DrawRectangle(pen, bounds);
                }
            }
            e.Graphics.FillRectangle(Brushes.White, card);
        }
    }
}
