namespace Tordadex.MsiEditor.UndoRedo
{
    /// <summary>
    /// The history of the operations done on one open package.
    /// </summary>
    public class UndoRedoHistory
    {
    }
}
