namespace Tordadex.MsiEditor.UndoRedo
{
    /// <summary>
    /// What kind of change an operation is, for its icon in the history.
    /// </summary>
    public enum OperationType
    {
        UpdateCell,
        UpdateRow,
        CreateRow,
        DeleteRow,
        DeleteColumn,
        AddNekRows,
        CreateTable,
        TransformationApply
    }
}
