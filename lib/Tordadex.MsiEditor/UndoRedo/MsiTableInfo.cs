using System.Collections.Generic;
using System.Linq;

namespace Tordadex.MsiEditor.UndoRedo
{
    /// <summary>
    /// A copied table as XML (XmlSerializer): its columns with their definitions and keys, and
    /// its rows as text (null for a null or binary cell).
    /// </summary>
    public class MsiTableInfo
    {
        public MsiTableInfo()
        {
            this.Columns = new List<ColumnInfo>();
            this.Rows = new List<string[]>();
        }

        /// <summary>
        /// Initializes the copy of <paramref name="table"/>'s rows (all rows when null).
        /// </summary>
        public MsiTableInfo(MsiTable table, IEnumerable<MsiRow> rows = null)
            : this()
        {
            this.TableName = table.TableName;
            this.Columns = table.Columns.Select(column => new ColumnInfo { Name = column.ColumnName, Definition = column.ColumnInfo.Definition, IsKey = column.IsKeyColumn }).ToList();
            this.Rows = (rows ?? table.Rows).Where(row => row.RowState != MsiRowState.Deleted)
                .Select(row => row.Values.Select(value => value is string || value is short || value is int ? value.ToString() : null).ToArray()).ToList();
        }

        public string TableName { get; set; }

        public List<ColumnInfo> Columns { get; set; }

        public List<string[]> Rows { get; set; }

        /// <summary>
        /// A column of the copied table.
        /// </summary>
        public class ColumnInfo
        {
            public string Name { get; set; }

            public string Definition { get; set; }

            public bool IsKey { get; set; }
        }
    }
}
