namespace Tordadex.MsiEditor
{
    /// <summary>
    /// What a change of the package did, as told by <see cref="Msi.MsiChanged"/>.
    /// </summary>
    public enum MsiChangeType
    {
        Change,
        RowAdded,
        RowChanged,
        RowDelete,
        RowDeleted,
        TableAdded,
        TableDelete,
        TransformApplied
    }
}
