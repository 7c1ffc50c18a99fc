namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    /// <summary>
    /// The table view model.
    /// </summary>
    public class TableViewModel : ViewModelBase
    {
        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the TableViewModel class.
        /// </summary>
        /// <param name="msiTable">
        /// The msi table.
        /// </param>
        public TableViewModel(MsiTable msiTable)
        {
            this.Table = msiTable;
            // These handlers stay attached for the lifetime of the table, so the table keeps this
            // view model reachable.
            this.Table.LoadStatusChanged += this.TableLoadStatusChanged;
            this.Table.IceValidationErrorChanged += this.TableIceValidationErrorChanged;
        }
        #endregion Constructors and Destructors

        #region Public Properties

        /// <summary>
        /// Gets or sets ChangeType.
        /// </summary>
        public TableListChangeType ChangeType { get; set; }

        /// <summary>
        /// Gets TableName.
        /// </summary>
        public string TableName
        {
            get
            {
                return this.Table.TableName;
            }
        }

        /// <summary>
        /// Gets TableState.
        /// </summary>
        public MsiTableState TableState
        {
            get
            {
                return this.Table.TableState;
            }
        }

        /// <summary>
        /// Gets or sets Row.
        /// </summary>
        public MsiRow Row { get; set; }

        /// <summary>
        /// Gets or sets ColumnName.
        /// </summary>
        public string ColumnName { get; set; }

        /// <summary>
        /// Gets RowIceValidationErrorResult.
        /// </summary>
        public bool RowIceValidationErrorResult
        {
            get
            {
                // With no cell set, both validation flags report false rather than querying a row.
                if (this.ColumnName == null || this.Row == null)
                {
                    return false;
                }

                return this.Row.GetDataValidationError(this.ColumnName);
            }
        }

        /// <summary>
        /// Gets RowIceValidationWarningResult.
        /// </summary>
        public bool RowIceValidationWarningResult
        {
            get
            {
                if (this.ColumnName == null || this.Row == null)
                {
                    return false;
                }

                return this.Row.GetDataValidationWarning(this.ColumnName);
            }
        }

        /// <summary>
        /// Gets Table.
        /// </summary>
        public MsiTable Table { get; private set; }

        /// <summary>
        /// Gets IsTableloading.
        /// </summary>
        public bool IsTableloading
        {
            get
            {
                return this.Table.IsTableloading;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether IsIceErrorPresent.
        /// </summary>
        public bool IsIceErrorPresent { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether IsIceWarningPresent.
        /// </summary>
        public bool IsIceWarningPresent { get; set; }

        /// <summary>
        /// Gets IsEmpty.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return this.Table.IsEmpty;
            }
        }

        /// <summary>
        /// Gets CountOfRows.
        /// </summary>
        public string CountOfRows
        {
            get
            {
                // Reads the rows currently held by the table, which may differ from the database
                // count while a table is still loading.
                return "Rows: " + this.Table.Rows.Count.ToString();
            }
        }

        #endregion Public Properties

        #region Methods

        /// <summary>
        /// The table load status changed.
        /// </summary>
        /// <param name="table">
        /// The table.
        /// </param>
        /// <param name="status">
        /// The status.
        /// </param>
        private void TableLoadStatusChanged(MsiTable table, bool status)
        {
            this.OnPropertyChanged("IsTableloading");
        }

        /// <summary>
        /// The table ice validation error changed.
        /// </summary>
        /// <param name="table">
        /// The table.
        /// </param>
        /// <param name="status">
        /// The status.
        /// </param>
        private void TableIceValidationErrorChanged(MsiTable table, bool status)
        {
            // The cached flags are compared first so change notifications fire only when a flag
            // actually flips; if both flip, UpdateTable runs twice.
            if (this.IsIceErrorPresent != table.IsIceErrorPresent)
            {
                this.IsIceErrorPresent = table.IsIceErrorPresent;
                this.UpdateTable();
            }

            // Unlike the error branch this returns early, so keep any later steps above it or they
            // will be skipped when only the error flag changed.
            if (this.IsIceWarningPresent == table.IsIceWarningPresent)
            {
                return;
            }

            this.IsIceWarningPresent = table.IsIceWarningPresent;
            this.UpdateTable();
        }

        /// <summary>
        /// The update table.
        /// </summary>
        public void UpdateTable()
        {
            // Notifies every displayed property at once, because the cached ICE flags and table
            // state can change together.
            this.OnPropertyChanged("ChangeType");
            this.OnPropertyChanged("TableName");
            this.OnPropertyChanged("TableState");
            this.OnPropertyChanged("ColumnName");
            this.OnPropertyChanged("Row");
            this.OnPropertyChanged("IsTableloading");
            this.OnPropertyChanged("CountOfRows");
            this.OnPropertyChanged("IsIceWarningPresent");
            this.OnPropertyChanged("IsIceErrorPresent");
        }
        #endregion Methods
    }
}
