/*
 * Keeps the table list shown in the editor in step with an Msi. Every table is wrapped in a
 * TableViewModel in allTables, while Tables holds the subset on display: all tables when showing
 * all is on, otherwise only tables whose DefaultView has rows, sorted by name after most changes.
 * Msi events for list changes, table state changes and full refreshes update both collections,
 * sending updates to Tables through DispatcherHelper where the handler adds or removes items.
 * Changes to the visible set replace the whole Tables collection so that bindings see a single
 * property change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using Tordadex.MsiEditor.Wpf.Commands;
using Tordadex.MsiEditor.Wpf.Helpers;
using Tordadex.MsiEditor.Wpf.Resources;
using Tordadex.MsiEditor.Wpf.ViewModels;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    public class TableListViewModel : ViewModelBase
    {
        /// <summary>
        /// Raised only for an Up state change, and only when msi.NeedToSelectTable is false; the
        /// original event args are passed on.
        /// </summary>
        public event EventHandler<TableStateChangedEventArgs> SelectTable;

        List<TableViewModel> allTables;
        ObservableCollection<TableViewModel> tables;
        Command hideEmptyTablesCommand;
        Msi msi;

        /// <summary>
        /// Attaches to three Msi events before the first Reload; none of them is detached in this
        /// class.
        /// </summary>
        public TableListViewModel(Msi msi)
        {
            if (msi == null)
            {
                throw new ArgumentNullException("msi");
            }

            this.msi = msi;
            this.msi.TableListChanged += OnTableListChanged;
            this.msi.TableStateChanged += OnTableStateChanged;
            this.msi.RefreshTables += OnRefreshTablesList;

            Reload();
        }

        /// <summary>
        /// Rebuilds allTables from msi.Tables and shows only tables with rows, in msi.Tables order;
        /// it ignores IsShowAllTables and does not sort.
        /// </summary>
        public void Reload()
        {
            allTables = new List<TableViewModel>();

            foreach (var item in msi.Tables)
            {
                allTables.Add(new TableViewModel(item));
            }
            Tables = new ObservableCollection<TableViewModel>(allTables.Where(item => item.Table.DefaultView.Count > 0));
        }

        public ObservableCollection<TableViewModel> Tables
        {
            get { return tables; }
            set
            {
                tables = value;
                OnPropertyChanged("Tables");
            }
        }

        public List<TableViewModel> AllTables
        {
            get
            {
                return allTables;
            }
        }

        public Command HideEmptyTablesCommand
        {
            get
            {
                return hideEmptyTablesCommand ?? (hideEmptyTablesCommand = new Command(parameter => HideEmptyTables(parameter)));
            }
        }

        /// <summary>
        /// A non-bool parameter does nothing. True shows every table and false hides empty ones; in
        /// both cases the currently selected table is looked up in the old list first, so it can be
        /// selected again after the list is rebuilt.
        /// </summary>
        public void HideEmptyTables(object parameter)
        {
            if (parameter is bool)
            {
                // Set to true on entry and changed back only in the false branch, so the flag ends
                // up equal to the parameter.
                msi.IsShowAllTables = true;

                if ((bool)parameter)
                {
                    TableViewModel select = Tables.FirstOrDefault(x => x.TableName.Equals(msi.SelectedTable));
                    Tables = new ObservableCollection<TableViewModel>(allTables);
                    SortTables();

                    if (select != null)
                    {
                        msi.SelectMsiTable(select.Table, null, null);
                    }
                }
                else
                {
                    msi.IsShowAllTables = false;
                    TableViewModel select = Tables.FirstOrDefault(x => x.TableName.Equals(msi.SelectedTable));
                    Tables = new ObservableCollection<TableViewModel>(allTables.Where(item => item.Table.DefaultView.Count > 0));
                    SortTables();

                    if (select != null)
                    {
                        msi.SelectMsiTable(select.Table, null, null);
                    }
                }
            }
        }

        /// <summary>
        /// New and Changed add a table not yet known, and only New also selects it; Removed drops
        /// the table from the visible list on the UI thread and from allTables at once; Up rebuilds
        /// the list according to the show-all flag; Down always rebuilds with only non-empty
        /// tables.
        /// </summary>
        private void OnTableStateChanged(object sender, TableStateChangedEventArgs e)
        {
            if (e.State == MsiTableState.New)
            {
                if (!allTables.Any(x => x.TableName == e.Table.TableName))
                {
                    allTables.Add(new TableViewModel(e.Table));
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        // The lookup runs on the UI thread when the queued action executes, so it
                        // finds the view model added to allTables just above.
                        Tables.Add(allTables.FirstOrDefault(x => x.TableName == e.Table.TableName));
                        SortTables();
                        msi.SelectMsiTable(e.Table, null, null);

                    });
                }
            }
            else if (e.State == MsiTableState.Changed)
            {
                if (!allTables.Any(x => x.TableName == e.Table.TableName))
                {
                    allTables.Add(new TableViewModel(e.Table));
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        Tables.Add(allTables.FirstOrDefault(x => x.TableName == e.Table.TableName));
                        SortTables();
                    });
                }
            }
            else if (e.State == MsiTableState.Removed)
            {
                Action action = null;
                TableViewModel removeViewModel = allTables.FirstOrDefault(x => x.TableName == e.Table.TableName);
                if (removeViewModel != null)
                {
                    if (action == null)
                    {
                        action = () => Tables.Remove(removeViewModel);
                    }
                    DispatcherHelper.CheckBeginInvokeOnUI(action);
                    // Removed from allTables at once, while removal from Tables may still be
                    // queued for the UI thread; the action holds its own reference, so it still
                    // removes the right item.
                    allTables.Remove(removeViewModel);
                }
            }
            else if (e.State == MsiTableState.Up)
            {
                TableViewModel t = allTables.FirstOrDefault(x => x.TableName == e.Table.TableName);
                if (t != null)
                {
                    // Rebuilt instead of edited in place, so a table whose row count crossed zero
                    // appears or disappears according to IsShowAllTables.
                    Tables = msi.IsShowAllTables
                      ? new ObservableCollection<TableViewModel>(allTables)
                      : new ObservableCollection<TableViewModel>(allTables.Where(item => item.Table.DefaultView.Count > 0));
                    SortTables();

                    if (!msi.NeedToSelectTable && SelectTable != null)
                    {
                        this.SelectTable(this, e);
                    }
                }
            }
            else if (e.State == MsiTableState.Down)
            {
                TableViewModel t = allTables.FirstOrDefault(x => x.TableName == e.Table.TableName);
                if (t != null)
                {
                    Tables = new ObservableCollection<TableViewModel>(allTables.Where(item => item.Table.DefaultView.Count > 0));
                    SortTables();
                }
            }
        }

        private void OnRefreshTablesList(object sender, EventArgs e)
        {
            Reload();
        }

        /// <summary>
        /// Sorts by TableName with string.CompareTo, which is culture-sensitive: "Property",
        /// "File", "Component" become "Component", "File", "Property". Assigning a new collection
        /// raises one Tables change instead of per-item moves.
        /// </summary>
        private void SortTables()
        {
            List<TableViewModel> listTables = Tables.ToList();
            listTables.Sort((l, r) => l.TableName.CompareTo(r.TableName));
            Tables = new ObservableCollection<TableViewModel>(listTables);
        }

        /// <summary>
        /// Add registers a table not already known. Then, for any change type, the table's view
        /// model in the visible list gets the change type, row and column and refreshes itself. A
        /// table absent from Tables, such as an empty table while empty tables are hidden, is not
        /// updated.
        /// </summary>
        private void OnTableListChanged(object sender, TableListChangedEventArgs e)
        {
            if (e.ChangeType == TableListChangeType.Add)
            {
                if (!allTables.Any(x => x.TableName == e.Table.TableName))
                {
                    allTables.Add(new TableViewModel(e.Table));
                    // Unlike the state-change handler, this adds to Tables directly on the calling
                    // thread.
                    Tables.Add(allTables.FirstOrDefault(x => x.TableName == e.Table.TableName));
                    SortTables();
                }
            }

            var table = Tables.FirstOrDefault(x => x.TableName == e.Table.TableName);
            if (table != null)
            {
                table.ChangeType = e.ChangeType;
                table.Row = e.Row;
                table.ColumnName = e.Column;
                table.UpdateTable();
            }
        }
    }
}
