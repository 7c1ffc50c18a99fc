using System.Collections.Generic;
using System.Linq;
using Tordadex.MsiEditor.Lookup.MsiStandartTables;
using Tordadex.MsiEditor.UndoRedo;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// A view the tabs show over real tables (files, registry values, properties): its rows are
    /// built from the real rows the tree selection or the filters pick, and an edit of one of its
    /// cells is an edit of the real row through the history. It is no table of the package.
    /// </summary>
    public abstract class MsiCustomTable : MsiTable
    {
        private readonly Dictionary<MsiRow, MsiRow> originals = new Dictionary<MsiRow, MsiRow>();
        private HashSet<string> selectedItemIds = new HashSet<string>();

        internal MsiCustomTable(Msi msi, MsiCustomTables customTableType, string tableName, IEnumerable<MsiColumn> columns)
            : base(msi, tableName, new MsiColumnCollection(columns), 0)
        {
            this.CustomTableType = customTableType;
            this.MarkLoaded();
            msi.MsiChanged += (table, row, column, changeType) =>
            {
                if (table == null || this.SourceTables.Contains(table.TableName))
                {
                    this.Fill();
                }
            };
        }

        public MsiCustomTables CustomTableType { get; private set; }

        /// <summary>
        /// Gets the table the grid shows: this one, holding the rows picked now.
        /// </summary>
        public MsiTable FilteredTable
        {
            get { return this; }
        }

        /// <summary>
        /// Sets the ids of the tree items selected (directories, registry values); the rows are
        /// built again for them.
        /// </summary>
        public HashSet<string> SelectedItemIDs
        {
            set
            {
                value = value ?? new HashSet<string>();
                this.IsSameItemsSelected = value.SetEquals(this.selectedItemIds);
                this.selectedItemIds = value;
                this.Fill();
            }
        }

        /// <summary>
        /// Gets whether the last selection was the same as the one before.
        /// </summary>
        public bool IsSameItemsSelected { get; private set; }

        /// <summary>
        /// Gets the ids of the selected tree items.
        /// </summary>
        protected HashSet<string> SelectedIds
        {
            get { return this.selectedItemIds; }
        }

        /// <summary>
        /// Gets the real tables the rows come from.
        /// </summary>
        protected abstract string[] SourceTables { get; }

        /// <summary>
        /// Builds the rows again from the real tables.
        /// </summary>
        internal void Fill()
        {
            lock (this.Msi.SyncRoot)
            {
                foreach (MsiRow row in this.Rows.ToList())
                {
                    this.Rows.Remove(row);
                }

                this.originals.Clear();
                foreach (KeyValuePair<MsiRow, MsiRow> row in this.BuildRows())
                {
                    this.Rows.Add(row.Key);
                    this.originals[row.Key] = row.Value;
                }
            }

            this.UpdateLayout();
        }

        /// <summary>
        /// An edit of a cell: the real row's cell of the column the custom column stands for,
        /// through the history. A column that stands for none is not edited.
        /// </summary>
        internal void Edit(MsiRow row, MsiColumn column, object value)
        {
            MsiRow original;
            this.originals.TryGetValue(row, out original);
            string columnName = original == null ? null : this.OriginalColumn(original.Table.TableName, column.ColumnName);
            MsiColumn originalColumn = columnName == null ? null : original.Table.Columns[columnName];
            if (originalColumn == null || column.IsReadOnly)
            {
                return;
            }

            object newValue = MsiRow.Convert(originalColumn, value);
            if (!Equals(original[originalColumn.IndexOf], newValue))
            {
                var operation = new EditCellOperation(original, originalColumn, original[originalColumn.IndexOf], newValue);
                this.Msi.UndoRedoHistory.Do(operation);
                operation.Do();
            }
        }

        /// <summary>
        /// The rows of this table, each with the real row it stands for.
        /// </summary>
        protected abstract IEnumerable<KeyValuePair<MsiRow, MsiRow>> BuildRows();

        /// <summary>
        /// The column of the real table <paramref name="tableName"/> a column of this table stands
        /// for, or null.
        /// </summary>
        protected abstract string OriginalColumn(string tableName, string columnName);

        protected static MsiColumn Column(string name, string definition, int index, bool isKey = false, bool isReadOnly = false)
        {
            return new MsiColumn(name, new MsiColumnInfo(definition), index, isKey) { IsReadOnly = isReadOnly };
        }

        /// <summary>
        /// The values of a row of this table from the real row's columns (null for none).
        /// </summary>
        protected object[] ValuesOf(MsiRow original, params string[] columns)
        {
            return columns.Select(name => name == null || original.Table.Columns[name] == null ? System.DBNull.Value : original[name]).ToArray();
        }
    }
}
