namespace Tordadex.MsiEditor.UndoRedo
{
    /// <summary>
    /// An entry of the history list: an operation, or the "no operation" entry before the first.
    /// </summary>
    public class OperationInfo
    {
        public OperationInfo(BaseUndoRedo operation)
        {
            this.Operation = operation;
        }

        public BaseUndoRedo Operation { get; private set; }

        public bool IsNullOperation { get; set; }

        /// <summary>
        /// Gets or sets the table name shown for the entry.
        /// </summary>
        public string TableName { get; set; }
    }
}
