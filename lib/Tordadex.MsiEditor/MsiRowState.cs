namespace Tordadex.MsiEditor
{
    /// <summary>
    /// The state of a row against the package as it was opened or last saved.
    /// </summary>
    public enum MsiRowState
    {
        NotChanged,
        New,
        Modified,
        Deleted,
        Removed,
        Invalid,
        Error,
        ModifiedDeleted,
        ModifiedSelectedRow
    }
}
