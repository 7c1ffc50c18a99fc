namespace Tordadex.MsiEditor
{
    /// <summary>
    /// How the list of tables changed.
    /// </summary>
    public enum TableListChangeType
    {
        Add,
        Update
    }
}
