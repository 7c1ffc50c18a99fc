using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Tordadex.MsiEditor.UndoRedo;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// A table of a package. Its columns and row count are read when the package opens; its rows
    /// are read by <see cref="Load"/>, at once for small tables and in the background for the
    /// others (<see cref="Msi.LoadToEnd"/>). Rows are added, deleted and changed in memory; the
    /// package writes them when it is saved.
    /// </summary>
    public class MsiTable
    {
        private Dictionary<string, List<FilterItem>> filtersBeforeReset;

        internal MsiTable(Msi msi, string tableName, MsiColumnCollection columns, int rowCountInDataBase)
        {
            this.Msi = msi;
            this.TableName = tableName;
            this.Columns = columns;
            this.KeyColumns = columns.Where(column => column.IsKeyColumn).ToList();
            this.Rows = new MsiRowCollection();
            this.RowCountInDataBase = rowCountInDataBase;
            this.IsTableloading = true;
            this.IsInDatabase = true;
            this.TableResetEvent = new ManualResetEvent(false);
            foreach (MsiColumn column in columns)
            {
                column.Table = this;
            }

            this.DefaultView = new MsiTableView(this);
        }

        /// <summary>
        /// Raised when the table starts or ends loading; the flag is <see cref="IsTableloading"/>.
        /// </summary>
        public event Action<MsiTable, bool> LoadStatusChanged;

        /// <summary>
        /// Raised when the table's ICE marks change; the flag tells whether an error is present.
        /// </summary>
        public event Action<MsiTable, bool> IceValidationErrorChanged;

        /// <summary>
        /// Raised when the rows of the table have been read: the number of rows read.
        /// </summary>
        public event Action<MsiTable, int> PriorityStatusChanged;

        /// <summary>
        /// Raised when the grid showing the table must show its rows again.
        /// </summary>
        public event EventHandler Update;

        /// <summary>
        /// Raised when the grid showing the table must end its edit.
        /// </summary>
        public event EventHandler CancelEditEvent;

        /// <summary>
        /// Raised to move the grid's focus to a cell (row index, column index).
        /// </summary>
        public event Action<int, int> SetCellFocusEvent;

        public Msi Msi { get; private set; }

        public string TableName { get; private set; }

        public MsiColumnCollection Columns { get; private set; }

        public IList<MsiColumn> KeyColumns { get; private set; }

        public MsiRowCollection Rows { get; private set; }

        /// <summary>
        /// Gets the view of the rows that the grid shows.
        /// </summary>
        public MsiTableView DefaultView { get; private set; }

        /// <summary>
        /// Gets the number of rows the table had in the package when it was opened.
        /// </summary>
        public int RowCountInDataBase { get; private set; }

        /// <summary>
        /// Gets whether the rows are not read yet.
        /// </summary>
        public bool IsTableloading { get; private set; }

        /// <summary>
        /// Gets the event that is set once the rows are read.
        /// </summary>
        public ManualResetEvent TableResetEvent { get; private set; }

        /// <summary>
        /// Gets whether this is a system table ("_Validation", ...), which is read-only.
        /// </summary>
        public bool IsSystem
        {
            get { return this.TableName.StartsWith("_", StringComparison.Ordinal); }
        }

        public bool IsEmpty
        {
            get { return this.IsTableloading ? this.RowCountInDataBase == 0 : this.Rows.Count == 0; }
        }

        public MsiTableState TableState { get; internal set; }

        /// <summary>
        /// Gets whether an ICE reported an error in this table.
        /// </summary>
        public bool IsIceErrorPresent { get; private set; }

        /// <summary>
        /// Gets whether an ICE reported a warning in this table.
        /// </summary>
        public bool IsIceWarningPresent { get; private set; }

        /// <summary>
        /// Gets whether the default view has a filter.
        /// </summary>
        public bool IsFiltered
        {
            get { return this.DefaultView.HasFilters; }
        }

        /// <summary>
        /// Gets the history of the package, where the operations on this table are registered.
        /// </summary>
        public UndoRedoHistory UndoRedoHistory
        {
            get { return this.Msi.UndoRedoHistory; }
        }

        /// <summary>
        /// Gets whether the table exists in the package file (a table added by the editor does
        /// not until the package is saved).
        /// </summary>
        internal bool IsInDatabase { get; set; }

        /// <summary>
        /// Reads the rows from the package, once; a call while another thread reads them waits for
        /// that thread.
        /// </summary>
        public void Load()
        {
            this.Load(null);
        }

        /// <summary>
        /// Takes <paramref name="rows"/> as the rows of the package, or reads them when null.
        /// </summary>
        internal void Load(IEnumerable<object[]> rows)
        {
            lock (this.Msi.SyncRoot)
            {
                if (!this.IsTableloading)
                {
                    return;
                }

                foreach (object[] values in rows ?? this.Msi.ReadRows(this))
                {
                    this.Rows.Add(new MsiRow(this, values));
                }

                this.MarkLoaded();
            }

            if (this.LoadStatusChanged != null)
            {
                this.LoadStatusChanged(this, false);
            }

            if (this.PriorityStatusChanged != null)
            {
                this.PriorityStatusChanged(this, this.Rows.Count);
            }

            if (this.Update != null)
            {
                this.Update(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// A new row of this table, not yet added.
        /// </summary>
        public MsiRow NewRow()
        {
            return new MsiRow(this);
        }

        /// <summary>
        /// Asks the grid to end its edit.
        /// </summary>
        public void CancelEdit()
        {
            if (this.CancelEditEvent != null)
            {
                this.CancelEditEvent(this, EventArgs.Empty);
            }
        }

        public void SetCellFocus(int rowIndex, int columnIndex)
        {
            if (this.SetCellFocusEvent != null)
            {
                this.SetCellFocusEvent(rowIndex, columnIndex);
            }
        }

        /// <summary>
        /// Asks the grid to show the rows again.
        /// </summary>
        public void UpdateLayout()
        {
            this.DefaultView.Invalidate();
            if (this.Update != null)
            {
                this.Update(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Takes the filters off, remembering them for <see cref="ReloadFilters"/>.
        /// </summary>
        public void ResetFilters()
        {
            this.filtersBeforeReset = this.DefaultView.Filters;
            this.DefaultView.RemoveFilters();
        }

        /// <summary>
        /// Puts back the filters taken off by <see cref="ResetFilters"/>.
        /// </summary>
        public void ReloadFilters()
        {
            if (this.filtersBeforeReset != null)
            {
                this.DefaultView.Filters = this.filtersBeforeReset;
                this.filtersBeforeReset = null;
            }
        }

        /// <summary>
        /// A table of <paramref name="msi"/> that the package file does not have yet, with
        /// <paramref name="columns"/> and no rows to read.
        /// </summary>
        public static MsiTable NewTable(Msi msi, string tableName, IEnumerable<MsiColumn> columns)
        {
            var table = new MsiTable(msi, tableName, new MsiColumnCollection(columns), 0);
            table.IsInDatabase = false;
            table.MarkLoaded();
            return table;
        }

        /// <summary>
        /// Adds a row (a new one, or one taken out before), at <paramref name="index"/> or at the
        /// end; a deleted row that is still in the table comes back.
        /// </summary>
        internal void AddRow(MsiRow row, int index = -1)
        {
            if (row.IsAttached)
            {
                if (row.RowState == MsiRowState.Deleted)
                {
                    row.Undelete();
                    this.OnRowChanged(row, null, MsiChangeType.RowChanged);
                }

                return;
            }

            if (row.RowState == MsiRowState.Deleted)
            {
                // The row left the package at a save: it goes in again as a new row.
                row.AcceptChanges();
                row.RowState = MsiRowState.New;
            }

            bool wasEmpty = this.DefaultView.Count == 0;
            this.Rows.Insert(index < 0 ? this.Rows.Count : index, row);
            this.OnRowChanged(row, null, MsiChangeType.RowChanged);
            if (wasEmpty && this.DefaultView.Count > 0)
            {
                this.Msi.OnTableStateChanged(this, MsiTableState.Up);
            }
        }

        /// <summary>
        /// Deletes a row: a new row leaves the table, another is marked Deleted until the package
        /// is saved.
        /// </summary>
        internal void DeleteRow(MsiRow row)
        {
            if (row.RowState == MsiRowState.New)
            {
                this.RemoveRow(row);
                return;
            }

            row.RowState = MsiRowState.Deleted;
            this.OnRowChanged(row, null, MsiChangeType.RowDeleted);
        }

        /// <summary>
        /// Takes a row out of the table.
        /// </summary>
        internal void RemoveRow(MsiRow row)
        {
            this.Rows.Remove(row);
            this.OnRowChanged(row, null, MsiChangeType.RowDeleted);
            if (this.DefaultView.Count == 0)
            {
                this.Msi.OnTableStateChanged(this, MsiTableState.Down);
            }
        }

        internal void OnRowChanged(MsiRow row, MsiColumn column, MsiChangeType changeType)
        {
            this.DefaultView.Invalidate();
            if (this.TableState == MsiTableState.NotChanged)
            {
                this.TableState = MsiTableState.Changed;
                this.Msi.OnTableStateChanged(this, MsiTableState.Changed);
            }

            else if (this.TableState == MsiTableState.Changed && row.RowState == MsiRowState.NotChanged && this.Rows.All(other => other.RowState == MsiRowState.NotChanged))
            {
                this.TableState = MsiTableState.NotChanged;
            }

            this.Msi.OnMsiChanged(this, row, column, changeType);
            if (!(this is MsiCustomTable))
            {
                this.Msi.OnDispatcher(() => this.Msi.OnTableListChanged(new TableListChangedEventArgs(this, row, column == null ? null : column.ColumnName, TableListChangeType.Update)));
            }

            if (this.Update != null)
            {
                this.Update(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Sets the table's ICE marks and tells the views.
        /// </summary>
        internal void SetIceMarks(bool isError, bool isWarning)
        {
            this.IsIceErrorPresent = isError;
            this.IsIceWarningPresent = isWarning;
            if (this.IceValidationErrorChanged != null)
            {
                this.IceValidationErrorChanged(this, isError);
            }
        }

        /// <summary>
        /// After a save: deleted rows leave, the others stand in the package as they are.
        /// </summary>
        internal void AcceptChanges()
        {
            foreach (MsiRow row in this.Rows.ToList())
            {
                if (row.RowState == MsiRowState.Deleted)
                {
                    this.Rows.Remove(row);
                    continue;
                }

                for (int index = 0; index < row.Values.Length; index++)
                {
                    var binary = row.Values[index] as MsiBinary;
                    if (binary != null && binary.FilePath != null)
                    {
                        row.Values[index] = new MsiBinary { Size = binary.Size };
                    }
                }

                row.AcceptChanges();
            }

            this.IsInDatabase = true;
            this.TableState = MsiTableState.NotChanged;
            this.RowCountInDataBase = this.Rows.Count;
            this.UpdateLayout();
        }

        /// <summary>
        /// The table's rows are known: nothing is left to read.
        /// </summary>
        internal void MarkLoaded()
        {
            this.IsTableloading = false;
            this.DefaultView.Invalidate();
            this.TableResetEvent.Set();
        }
    }
}
