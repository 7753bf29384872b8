namespace DesktopNest
{
    /// <summary>
    /// One item of any box, paired with the box that holds it, for the search across boxes.
    /// </summary>
    public class GlobalSearchEntry
    {
        public BoxState Box { get; set; }

        public FileReference Reference { get; set; }
    }
}
