namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Threading;
    using System.Xml;
    using System.Xml.Serialization;
    using Tordadex.Common.Logging;
    using Tordadex.MsiEditor.UndoRedo;
    using Tordadex.MsiEditor.Wpf.Commands;
    using Tordadex.MsiEditor.Wpf.Notifications;
    using TranslationByMarkupExtension;

    #endregion Using Directives

    /// <summary>
    /// The view model for table tab.
    /// </summary>
    public class TablesTabViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// The selected table.
        /// </summary>
        private TableViewModel selectedTable;

        /// <summary>
        /// The selected table view model.
        /// </summary>
        private MsiTableViewModel selectedTableViewModel;

        /// <summary>
        /// The table list.
        /// </summary>
        private TableListViewModel tableList;

        /// <summary>
        /// The select table command.
        /// </summary>
        private Command selectTableCommand;

        /// <summary>
        /// The hide table command.
        /// </summary>
        private Command hideTableCommand;

        #endregion Fields

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the TablesTabViewModel class.
        /// </summary>
        /// <param name="msi">
        /// The msi.
        /// </param>
        public TablesTabViewModel(Msi msi)
        {
            this.TableList = new TableListViewModel(msi);
            this.TableList.SelectTable += this.OnSelectTable;
            // HideTableCommand is read here, which creates and caches it before the table view
            // model holds a reference to it.
            this.SelectedTableViewModel = new MsiTableViewModel() { HideTableCommand = this.HideTableCommand };
        }

        #endregion Constructors and Destructors

        #region Events

        /// <summary>
        /// The table ADDED.
        /// </summary>
        public event EventHandler<EventArgs> TableAdded;

        #endregion Events

        #region Public Properties

        /// <summary>
        /// Gets or sets SelectedTable.
        /// </summary>
        public TableViewModel SelectedTable
        {
            get
            {
                return this.selectedTable;
            }

            set
            {
                // While the package requires a table to be selected, the current table is kept and
                // the binding is refreshed so the view snaps back to it; the new value is dropped.
                if (this.selectedTable != null && this.selectedTable.Table.Msi != null && this.selectedTable.Table.Msi.NeedToSelectTable)
                {
                    this.OnPropertyChanged("SelectedTable");
                    return;
                }

                // The previous table's handler goes, so each table has it at most once.
                if (this.selectedTable != null)
                {
                    this.selectedTable.Table.PriorityStatusChanged -= this.TablePriorityStatusChanged;
                }

                this.selectedTable = value;
                // A null selection falls back to the first listed table, so this assumes the list
                // is never empty; an empty list throws here.
                if (this.selectedTable == null)
                {
                    // ReSharper disable AssignNullToNotNullAttribute
                    this.SelectTableCommand.Execute(this.tableList.Tables[0].Table);
                    this.selectedTable = this.tableList.Tables[0];
                    // ReSharper restore AssignNullToNotNullAttribute
                }

                this.OnPropertyChanged("SelectedTable");
                // Subscribed on every assignment; the previous table was unsubscribed above.
                this.SelectedTable.Table.PriorityStatusChanged += this.TablePriorityStatusChanged;

                // The list is copied with ToArray before searching so a change to the collection
                // during the search cannot invalidate the enumeration.
                TableViewModel table = this.TableList.Tables.ToArray().FirstOrDefault(x => x.Table == this.selectedTable.Table);

                if (table == null)
                {
                    return;
                }

                // change active table to default one if previous not present
                if (this.TableList.Tables.IndexOf(table) == -1 && this.selectedTable.Table.Msi.SelectedTable != null && this.selectedTable.Table.Msi.IsShowAllTables)
                {
                    this.SelectTableCommand.Execute(this.selectedTable.Table.Msi.Tables[this.selectedTable.Table.Msi.SelectedTable]);
                }
                else
                {
                    this.SelectTableCommand.Execute(this.selectedTable.Table);
                }

                // Only tables still loading with fewer than 1000 rows in the database are loaded
                // eagerly; larger ones are left to load elsewhere.
                if (this.selectedTable.Table.IsTableloading && this.selectedTable.Table.RowCountInDataBase < 1000)
                {
                    this.selectedTable.Table.Load();
                }

                // Recorded last so the package remembers the selection by name, after the command
                // has been queued.
                this.selectedTable.Table.Msi.SelectedTable = this.selectedTable.Table.TableName;
            }
        }

        #region SelectTableCommand
        /// <summary>
        /// Gets SelectTableCommand.
        /// </summary>
        public Command SelectTableCommand
        {
            get
            {
                // Created lazily once and cached, so bindings and the constructor always receive
                // the same instance.
                return this.selectTableCommand ?? (this.selectTableCommand = new Command(param => this.SelectTable(param)));
            }
        }
        #endregion SelectTableCommand

        #region HideTableCommand

        /// <summary>
        /// Gets HideTableCommand.
        /// </summary>
        /// <value>
        /// The hide table command.
        /// </value>
        public Command HideTableCommand
        {
            get
            {
                return this.hideTableCommand ?? (this.hideTableCommand = new Command(param => this.HideTable(param)));
            }
        }

        #endregion HideTableCommand

        /// <summary>
        /// Gets SelectedTableName.
        /// </summary>
        public string SelectedTableName
        {
            get
            {
                return this.SelectedTable != null ? this.SelectedTable.TableName : string.Empty;
            }
        }

        /// <summary>
        /// Gets or sets SelectedTableViewModel.
        /// </summary>
        public MsiTableViewModel SelectedTableViewModel
        {
            get
            {
                return this.selectedTableViewModel;
            }

            set
            {
                this.selectedTableViewModel = value;
                this.OnPropertyChanged("SelectedTableViewModel");
                this.OnPropertyChanged("SelectedTableName");
            }
        }

        /// <summary>
        /// Gets or sets tableList.
        /// </summary>
        public TableListViewModel TableList
        {
            get
            {
                return this.tableList;
            }

            set
            {
                this.tableList = value;
                this.OnPropertyChanged("TableList");
            }
        }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// The paste table.
        /// </summary>
        public void PasteTable()
        {
            // Clipboard text is expected to be an MsiTableInfo serialized as XML; anything else
            // fails in Deserialize and is reported through the catch below.
            string info = Clipboard.GetText();
            List<MsiTable> systemtables = new List<MsiTable>();

            try
            {
                MsiTableInfo tableInfo;

                using (StringReader reader = new StringReader(info))
                using (XmlReader xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    XmlSerializer ser = new XmlSerializer(typeof(MsiTableInfo));
                    tableInfo = (MsiTableInfo)ser.Deserialize(xmlReader);
                }

                // Filtered system tables are snapshotted and their filters cleared so the paste
                // operates on all rows; the same list is used to restore the filters afterwards.
                systemtables = this.SelectedTable.Table.Msi.Tables.Where(x => x.IsSystem && x.IsFiltered).ToList();

                foreach (var systemtable in systemtables)
                {
                    systemtable.ResetFilters();
                }

                // The target package is taken from the first listed table, not from the selected
                // one, so the list must not be empty.
                var pasteTableViewModel = new PasteTableOperation(tableInfo, this.TableList.Tables[0].Table.Msi, info);
                pasteTableViewModel.Do();
                pasteTableViewModel.Initialize();
                pasteTableViewModel.View();
            }
            catch (Exception exc)
            {
                Logger.Log(LogLevel.Error, exc, "Cannot paste table");
                NotificationSupervisor.ShowCommonNotification(ResxTranslationProvider.TranslateFromResource("CannotPasteTableTitle"), ResxTranslationProvider.TranslateFromResource("CannotPasteTableMessage"), IconType.Error, false);
            }
            finally
            {
                // Restored whether the paste succeeds or throws.
                foreach (var systemtable in systemtables)
                {
                    systemtable.ReloadFilters();
                }
            }

            // Raised after both success and failure, with null sender and args.
            if (this.TableAdded != null)
            {
                this.TableAdded(null, null);
            }
        }

        /// <summary>
        /// The reload.
        /// </summary>
        public void Reload()
        {
            this.TableList.Reload();
            this.OnPropertyChanged("TableList");
            this.OnPropertyChanged("SelectedTableViewModel");
        }

        #endregion Public Methods

        #region Methods

        /// <summary>
        /// The select table.
        /// </summary>
        /// <param name="param">
        /// The param.
        /// </param>
        private void SelectTable(object param)
        {
            var table = param as MsiTable;

            if (table != null)
            {
                // Deferred to ApplicationIdle so the table view model is switched after pending
                // layout and input work; a non-MsiTable parameter clears the view synchronously
                // instead.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action<MsiTable>(this.SetTable), table);
            }
            else
            {
                this.SelectedTableViewModel.Table = null;
            }
        }

        /// <summary>
        /// The on select table.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The event args.
        /// </param>
        private void OnSelectTable(object sender, TableStateChangedEventArgs e)
        {
            this.SelectTable(e.Table);
        }

        /// <summary>
        /// The set table.
        /// </summary>
        /// <param name="table">
        /// The table.
        /// </param>
        private void SetTable(MsiTable table)
        {
            this.SelectedTableViewModel.Table = table;
        }

        /// <summary>
        /// Hide table.
        /// </summary>
        /// <param name="parameter">
        /// The parameter.
        /// </param>
        private void HideTable(object parameter)
        {
            this.TableList.HideEmptyTablesCommand.Execute(parameter);
        }

        /// <summary>
        /// The table priority status changed.
        /// </summary>
        /// <param name="table">
        /// The table.
        /// </param>
        /// <param name="status">
        /// The status.
        /// </param>
        private void TablePriorityStatusChanged(MsiTable table, int status)
        {
            // A priority change only re-raises SelectedTable so bindings on the selected item
            // re-evaluate.
            this.OnPropertyChanged("SelectedTable");
        }
        #endregion Methods
    }
}
