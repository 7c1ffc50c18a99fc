/*
 * Code-behind for a window that lists RegItem rows in a grid, each with a component combo box.
 * Handlers forward user actions to ImportRegFileViewModel commands: grid selection, the Delete key
 * and a combo box choice. A choice is forwarded only while that box's drop-down is open, after the
 * row's RegItem is stored in UIRegItem. After the first render it runs an optional startup
 * command, and on closing it refocuses the owner and drops the DataContext.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Tordadex.MsiEditor.Wpf.Helpers;
using Tordadex.MsiEditor.Wpf.ViewModels;
using RegItem = Tordadex.MsiEditor.UndoRedo.RegItem;

namespace Tordadex.MsiEditor.Wpf.Views
{
    /// <summary>
    /// Interaction logic for ImportRegFileWindow.xaml
    /// </summary>
    public partial class ImportRegFileWindow
    {
        /// <summary>
        /// True only between a combo box's DropDownOpened and either its DropDownClosed or one
        /// forwarded change, so selection changes made while no drop-down is open are ignored.
        /// </summary>
        private bool isDropDownOpened;

        public ImportRegFileWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e1)
        {
            Height = 280;
            Width = 800;
            var vm = (ImportRegFileViewModel)DataContext;
            // Lets the view model close the window by raising WindowClose; the handler is attached
            // each time Loaded fires.
            vm.WindowClose += (s,e) => Close();
            // The grid's selection goes to GrdSelectionChangedCommand; the component combo boxes
            // in the rows raise the same routed event, so only the grid's own changes count.
            dgTable.SelectionChanged += (s, e) =>
            {
                if (e.OriginalSource == dgTable)
                {
                    vm.GrdSelectionChangedCommand.Execute(dgTable.SelectedItems);
                }
            };
            vm.GetWindowSize();
        }

        private void cbComponent_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The event is marked handled so a change that is empty or not made through an open
            // drop-down stops here and goes no further.
            if (e.AddedItems.Count == 0 || !isDropDownOpened)
            {
                e.Handled = true;
                return;
            }

            // Walks two visual parents up from the combo box to the GridViewRowPresenter, whose
            // DataContext is the row's item; this relies on the cell template nesting the box
            // exactly one element below the row presenter.
            var parent = VisualTreeHelper.GetParent(sender as ComboBox);
            var row = VisualTreeHelper.GetParent(parent) as GridViewRowPresenter;
            var regItem = row.DataContext;

            // Reset before the command runs, so a selection change caused by the command itself is
            // not forwarded again.
            isDropDownOpened = false;

            var vm = (ImportRegFileViewModel)dgTable.DataContext;

            // UIRegItem must be set first because the command receives only the chosen component,
            // not the row it belongs to.
            vm.UIRegItem = (RegItem) regItem;
            vm.CbComponentSelectionChangedCommand.Execute(e.AddedItems[0]);
        }

        private void cbComponent_DropDownOpened(object sender, EventArgs e)
        {
            isDropDownOpened = true;
        }

        private void cbComponent_DropDownClosed(object sender, EventArgs e)
        {
            isDropDownOpened = false;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (Owner != null) 
            { 
                Owner.Focus();
            }

            // Detaching the view model on close stops bindings from reaching it once the window is
            // gone.
            if (DataContext != null)
            {
                DataContext = null;
            }
            
            base.OnClosing(e);
        }



        private void dgTable_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            var vm = (ImportRegFileViewModel) DataContext;

            // Only Delete is acted on; the command takes no parameter and works from the selection
            // that GrdSelectionChangedCommand already passed to the view model.
            if (e.Key == Key.Delete)
            {
                vm.DeleteSelectedRowsCommand.Execute(null);
            }
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            var vm = (ImportRegFileViewModel) DataContext;

            // ContentRendered fires after the window's content is drawn, so the optional startup
            // command runs on a window that is already visible.
            if (vm.ExecutedCommandOnShowForm != null)
            {
                Action action = () =>
                {
                    vm.ExecutedCommandOnShowForm.Execute(null);
                };

                DispatcherHelper.CheckBeginInvokeOnUI(action);
            }
        }
    }
}
