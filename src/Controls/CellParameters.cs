namespace Tordadex.MsiEditor.Wpf.Controls
{
    /// <summary>
    /// The cell parameters.
    /// </summary>
    public class CellParameters
    {
        /// <summary>
        /// Gets or sets TableName.
        /// </summary>
        public string TableName { get; set; }

        /// <summary>
        /// Gets or sets RowIndex.
        /// </summary>
        public int RowIndex { get; set; }

        /// <summary>
        /// Gets or sets ColumnName.
        /// </summary>
        public string ColumnName { get; set; }
    }
}
