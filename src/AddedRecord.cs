namespace DesktopNest
{
    /// <summary>
    /// One item that a desktop sort moved into a box, kept so the sort can be undone.
    /// </summary>
    public class AddedRecord
    {
        public string BoxId { get; set; }

        public string Path { get; set; }
    }
}
