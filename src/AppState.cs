using System.Collections.Generic;

namespace DesktopNest
{
    /// <summary>
    /// Everything StateStore saves: the boxes in list order, and whether the startup preference
    /// has been set once.
    /// </summary>
    public class AppState
    {
        public AppState()
        {
            Boxes = new List<BoxState>();
        }

        public List<BoxState> Boxes { get; set; }

        public bool StartupPreferenceInitialized { get; set; }
    }
}
