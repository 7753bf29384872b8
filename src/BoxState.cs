using System;
using System.Collections.Generic;

namespace DesktopNest
{
    /// <summary>
    /// One box: its title, accent color, desktop bounds, visibility, folding and items. A new box
    /// gets its Id at once, because the console keys its window by that Id before any save.
    /// </summary>
    public class BoxState
    {
        public BoxState()
        {
            Id = Guid.NewGuid().ToString("N");
            Items = new List<FileReference>();
        }

        public string Id { get; set; }

        public string Title { get; set; }

        /// <summary>
        /// The header color as "#RRGGBB".
        /// </summary>
        public string AccentColor { get; set; }

        public int X { get; set; }

        public int Y { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        /// <summary>
        /// The height to unfold to; Height holds the header height while the box is collapsed.
        /// </summary>
        public int ExpandedHeight { get; set; }

        public bool Visible { get; set; }

        public bool Collapsed { get; set; }

        public List<FileReference> Items { get; set; }
    }
}
