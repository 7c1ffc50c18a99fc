using System;
using System.Linq;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// A row of a table: one value per column, DBNull for a null cell.
    /// </summary>
    public class MsiRow
    {
        private readonly object[] values;

        /// <summary>
        /// Initializes a new row of <paramref name="table"/> with every cell null; it becomes part
        /// of the table when an operation adds it.
        /// </summary>
        public MsiRow(MsiTable table)
        {
            this.Table = table;
            this.values = Enumerable.Repeat((object)DBNull.Value, table.Columns.Count).ToArray();
            this.RowState = MsiRowState.New;
        }

        internal MsiRow(MsiTable table, object[] values)
        {
            this.Table = table;
            this.values = values;
            this.RowState = MsiRowState.NotChanged;
        }

        public MsiTable Table { get; private set; }

        public MsiRowState RowState { get; internal set; }

        /// <summary>
        /// Gets the position of the row in its table, or -1.
        /// </summary>
        public int IndexOf
        {
            get { return this.Table.Rows.IndexOf(this); }
        }

        /// <summary>
        /// Gets the values of the key columns, in key order.
        /// </summary>
        public object[] Keys
        {
            get { return this.Table.KeyColumns.Select(column => this.values[column.IndexOf]).ToArray(); }
        }

        public object this[int index]
        {
            get { return this.values[index]; }
        }

        public object this[string columnName]
        {
            get
            {
                return this.values[this.ColumnIndex(columnName)];
            }

            set
            {
                this.values[this.ColumnIndex(columnName)] = value ?? DBNull.Value;
            }
        }

        /// <summary>
        /// The key text of a row with these key values: the values joined with ".".
        /// </summary>
        public static string GetDictionaryKey(object[] keyValues)
        {
            return string.Join(".", keyValues.Select(value => value == null ? string.Empty : value.ToString()));
        }

        public string GetDictionaryKey()
        {
            return GetDictionaryKey(this.Keys);
        }

        private int ColumnIndex(string columnName)
        {
            MsiColumn column = this.Table.Columns[columnName];
            if (column == null)
            {
                throw new ArgumentException(string.Format("The table {0} has no column {1}.", this.Table.TableName, columnName), "columnName");
            }

            return column.IndexOf;
        }
    }
}
