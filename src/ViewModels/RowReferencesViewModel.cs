/*
 * Supplies the references panel with the links of the selected MSI row: rows it points to (Direct)
 * and rows that point to it (Reverse). UpdateViewModel stores the row, subscribes once to the
 * current Msi's change event, and calls ChangeViewModel. ChangeViewModel gathers the links on a
 * background task and publishes the sorted list from a continuation on the captured
 * synchronization context. When the Msi reports a change to the same row object, the list is
 * rebuilt. GoToTableCommand asks the main view to select the linked row in its table.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Tordadex.MsiEditor.Wpf.Commands;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Wpf.Helpers;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    public class RowReferencesViewModel: ViewModelBase
    {
        #region Nested type: LinkViewModel

        /// <summary>
        /// One displayed link; each setter raises PropertyChanged so bound cells refresh
        /// individually.
        /// </summary>
        public class LinkViewModel : INotifyPropertyChanged
        {
            public enum LinkState
            {
                Direct,
                Reverse
            }

            private LinkState state;
            private string table;
            private string rowKeys;
            private string description;
            private bool isFormatted;

            public event PropertyChangedEventHandler PropertyChanged;

            public LinkState State
            {
                get
                {
                    return this.state;
                }
                set
                {
                    this.state = value;
                    this.OnPropertyChanged("State");
                }
            }
            public string Table
            {
                get
                {
                    return this.table;
                }
                set
                {
                    this.table = value;
                    this.OnPropertyChanged("Table");
                }
            }

            public bool IsFormatted
            {
                get
                {
                    return this.isFormatted;
                }
                set
                {
                    this.isFormatted = value;
                    this.OnPropertyChanged("IsFormatted");
                }
            }

            public string RowKeys
            {
                get
                {
                    return this.rowKeys;
                }
                set
                {
                    this.rowKeys = value;
                    this.OnPropertyChanged("RowKeys");
                }
            }
            public MsiRow CurrentRow { get; set; }

            public string Description
            {
                get
                {
                    return this.description;
                }
                set
                {
                    this.description = value;
                    this.OnPropertyChanged("Description");
                }
            }

            public void OnPropertyChanged(string propertyName)
            {
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }
        }
        #endregion

        /// <summary>
        /// Replaced as a whole rather than edited in place, since a plain List raises no change
        /// events; assigning null clears the panel.
        /// </summary>
        public List<LinkViewModel> RowLinks { get { return this.rowLinks; } set { this.rowLinks = value; OnPropertyChanged("RowLinks"); } }

        private List<LinkViewModel> rowLinks = new List<LinkViewModel>();
        private MsiRow currentRow;
        /// <summary>
        /// Set after the first successful subscription, so only the Msi current at that moment is
        /// listened to by this instance.
        /// </summary>
        private bool isSignedAlready;
        private ICommand gotoTableCommand;
        private LinkViewModel selectedLink;

        public LinkViewModel SelectedLink { get { return this.selectedLink; } set { this.selectedLink = value;
        OnPropertyChanged("SelectedLink");
        } }

        public ICommand GoToTableCommand
        {
            get { return this.gotoTableCommand ?? (this.gotoTableCommand = new Command(this.GoToTable, null)); }
        }
        public void UpdateViewModel(MsiRowView rowView)
        {
            // Cleared first, so a null, deleted or invalid row leaves the panel empty.
            this.RowLinks = null;
            if (!this.isSignedAlready && GeneralConfig.MainWindowViewModel != null
                && GeneralConfig.MainWindowViewModel.CurrentView != null && GeneralConfig.MainWindowViewModel.CurrentView.Msi != null)
            {
                GeneralConfig.MainWindowViewModel.CurrentView.Msi.MsiChanged += OnMsiChanged;
                this.isSignedAlready = true;
            }
            if (rowView == null || rowView.RowState == MsiRowState.Deleted || rowView.RowState == MsiRowState.Invalid)
            {
                return;
            }
            this.currentRow = rowView.Row;
            this.ChangeViewModel(currentRow);
        }

        public void GoToTable(object param)
        {
            if (this.SelectedLink == null)
            { return; }

            // Navigates to the linked row, not to the row being inspected.
            GeneralConfig.MainWindowViewModel.CurrentView.MsiSelectTable(SelectedLink.CurrentRow.Table, SelectedLink.CurrentRow, null);
        }

        private void OnMsiChanged(MsiTable table, MsiRow row, MsiColumn column, MsiChangeType changeType)
        {
            // Reacts only to changes on the exact row instance being shown, compared by reference,
            // and ignores custom tables.
            if (table != null && row != null && ReferenceEquals(row, this.currentRow) && !(table is MsiCustomTable))
            {
                Action action = () =>
                {
                    this.RowLinks = null;
                    this.ChangeViewModel(row);
                };
                // The rebuild is routed through DispatcherHelper instead of running directly
                // inside the event handler.
                DispatcherHelper.CheckBeginInvokeOnUI(action);
            }

        }

        private void ChangeViewModel(MsiRow row)
        {
            // A row deleted or invalidated since it was selected keeps whatever links are already
            // shown, which UpdateViewModel or the change handler has cleared to null.
            if (row.RowState == MsiRowState.Deleted || row.RowState == MsiRowState.Invalid)
            {
                return;
            }
            var newRowLinks = new List<LinkViewModel>();
            // Captured from the calling thread's synchronization context, so this method must run
            // where one exists, such as the UI thread; otherwise FromCurrentSynchronizationContext
            // throws.
            var scheduler = TaskScheduler.FromCurrentSynchronizationContext();
            Task.Factory.StartNew(() =>
            {
                foreach (var link in row.GetLinkedRows(true))
                {
                    // A direct link reads Source => Table.Target, where Source is prefixed with
                    // this row's table name unless the link is formatted, e.g. File.Component_ =>
                    // Component.Component.
                    newRowLinks.Add(new LinkViewModel
                           {
                               CurrentRow = link.Row,
                               Table = link.TableName,
                               RowKeys = link.Row.GetDictionaryKey(),
                               Description =
                                   (link.IsFormatted ? link.Source : row.Table.TableName + "." + link.Source) + " => " + link.TableName +
                                   "." + link.Target,
                               State = LinkViewModel.LinkState.Direct,
                               IsFormatted = link.IsFormatted
                           });
                }
                foreach (var link in row.GetReverseLinkedRows(true))
                {
                    // A reverse link prefixes the source with "Formatted: " when formatted,
                    // otherwise with this row's table name.
                    newRowLinks.Add(new LinkViewModel
                    {
                        CurrentRow = link.Row,
                        Table = link.TableName,
                        RowKeys = link.Row.GetDictionaryKey(),
                        Description = (link.IsFormatted ? "Formatted: " : row.Table.TableName + ".") + link.Source + " => " + link.TableName + "." + link.Target,
                        State = LinkViewModel.LinkState.Reverse,
                        IsFormatted = link.IsFormatted
                    });

                }
                // Sort order: unformatted links first (false sorts before true), then Direct
                // before Reverse by enum order, then by table name, then by the row key string.
                newRowLinks = newRowLinks.OrderBy(link => link.IsFormatted).ThenBy(link => link.State).ThenBy(link => link.Table).ThenBy(link => link.RowKeys).ToArray().ToList();
            }).ContinueWith(t =>
            {
                // A result is dropped if the user has since switched to another row or table, so a
                // slow lookup cannot overwrite newer links.
                if (ReferenceEquals(row, this.currentRow) && string.Equals(row.Table.TableName, GeneralConfig.MainWindowViewModel.CurrentView.GetSelectedTableName()))
                {
                    this.RowLinks = newRowLinks;
                }
            }, scheduler);
        }
    }
}
