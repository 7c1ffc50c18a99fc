using System.Collections.Generic;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// A row of the registry view: a row of the Registry table.
    /// </summary>
    public class MsiCustomRegistryRow : MsiRow
    {
        internal MsiCustomRegistryRow(MsiTable table, object[] values, MsiRow original)
            : base(table, values)
        {
            this.OriginalKeys = new Dictionary<string, object> { { original.Keys[0].ToString(), original.Table.KeyColumns[0].ColumnName } };
            this.RowState = original.RowState;
        }

        /// <summary>
        /// Gets the key of the real Registry row (with its key column's name).
        /// </summary>
        public Dictionary<string, object> OriginalKeys { get; private set; }
    }
}
