using System.Collections.Generic;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// A row of the file view: a row of the File or IniFile table.
    /// </summary>
    public class MsiCustomFileRow : MsiRow
    {
        internal MsiCustomFileRow(MsiTable table, object[] values, MsiRow original)
            : base(table, values)
        {
            this.OriginalTableName = original.Table.TableName;
            this.OriginalKeys = new Dictionary<string, object> { { original.Keys[0].ToString(), original.Table.KeyColumns[0].ColumnName } };
            this.RowState = original.RowState;
        }

        /// <summary>
        /// Gets the real table of the row: File or IniFile.
        /// </summary>
        public string OriginalTableName { get; private set; }

        /// <summary>
        /// Gets the key of the real row (with its key column's name).
        /// </summary>
        public Dictionary<string, object> OriginalKeys { get; private set; }
    }
}
