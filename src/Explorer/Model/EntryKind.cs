namespace Explorer.Model
{
    /// <summary>
    /// Kind of a listed entry; the order is the sort order of a listing.
    /// </summary>
    public enum EntryKind
    {
        UpFolder,
        Folder,
        File
    }
}
