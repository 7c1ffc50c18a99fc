namespace Tordadex.MsiEditor
{
    /// <summary>
    /// What a change of the package did, as told by <see cref="Msi.MsiChanged"/>.
    /// </summary>
    public enum MsiChangeType
    {
        Change,
        RowChanged,
        RowDelete,
        RowDeleted,
        TableDelete,
        TransformApplied
    }
}
