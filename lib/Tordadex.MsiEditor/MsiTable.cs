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
    /// others (<see cref="Msi.LoadToEnd"/>).
    /// </summary>
    public class MsiTable
    {
        internal MsiTable(Msi msi, string tableName, MsiColumnCollection columns, int rowCountInDataBase)
        {
            this.Msi = msi;
            this.TableName = tableName;
            this.Columns = columns;
            this.KeyColumns = columns.Where(column => column.IsKeyColumn).ToList();
            this.Rows = new MsiRowCollection();
            this.RowCountInDataBase = rowCountInDataBase;
            this.IsTableloading = true;
            this.TableResetEvent = new ManualResetEvent(false);
        }

        /// <summary>
        /// Raised when the table starts or ends loading; the flag is <see cref="IsTableloading"/>.
        /// </summary>
        public event Action<MsiTable, bool> LoadStatusChanged;

        public Msi Msi { get; private set; }

        public string TableName { get; private set; }

        public MsiColumnCollection Columns { get; private set; }

        public IList<MsiColumn> KeyColumns { get; private set; }

        public MsiRowCollection Rows { get; private set; }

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
        /// Gets the history of the package, where the operations on this table are registered.
        /// </summary>
        public UndoRedoHistory UndoRedoHistory
        {
            get { return this.Msi.UndoRedoHistory; }
        }

        /// <summary>
        /// Reads the rows from the package, once; a call while another thread reads them waits for
        /// that thread.
        /// </summary>
        public void Load()
        {
            lock (this.Msi.SyncRoot)
            {
                if (!this.IsTableloading)
                {
                    return;
                }

                foreach (object[] values in this.Msi.ReadRows(this))
                {
                    this.Rows.Add(new MsiRow(this, values));
                }

                this.IsTableloading = false;
            }

            this.TableResetEvent.Set();
            if (this.LoadStatusChanged != null)
            {
                this.LoadStatusChanged(this, false);
            }
        }
    }
}
