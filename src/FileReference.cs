namespace DesktopNest
{
    /// <summary>
    /// A file or folder held by a box, at its path inside the box's folder.
    /// </summary>
    public class FileReference
    {
        public string Path { get; set; }
    }
}
