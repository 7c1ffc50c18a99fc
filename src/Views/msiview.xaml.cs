using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Tordadex.MsiEditor.UndoRedo;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Wpf.Controls;
using Tordadex.MsiEditor.Wpf.ViewModels;

namespace Tordadex.MsiEditor.Wpf.Views
{
    /// <summary>
    /// Interaction logic for MsiView.xaml
    /// </summary>
    public partial class MsiView
    {
        /// <summary>
        /// This is the operation that was last switched to, compared on the next click so that
        /// clicking the same entry again does nothing.
        /// </summary>
        private OperationInfo PreviouseValue { get; set; }

        private OperationInfo PreviousepointValue { get; set; }

        /// <summary>
        /// This is the panel height to restore on expand. It starts from configuration and is
        /// overwritten on each collapse.
        /// </summary>
        private double previousHeight = GeneralConfig.ValidationExpanderHeight;

        /// <summary>
        /// Initializes a new instance of the <see cref="MsiView"/> class.
        /// </summary>
        public MsiView()
        {
            InitializeComponent();

            // IceValidationResults returns the same list each time, so the results grid re-reads
            // its items whenever the view model announces that list as changed.
            this.DataContextChanged += (sender, e) =>
            {
                var context = e.NewValue as MsiViewModel;
                if (context != null)
                {
                    context.PropertyChanged += (s, args) =>
                    {
                        if (args.PropertyName == "IceValidationResults")
                        {
                            this.IceResults.Items.Refresh();
                        }
                    };
                }
            };
        }

        private void ListViewMouseLeftButtonUpOp(object sender, MouseButtonEventArgs e)
        {
            var context = DataContext as MsiViewModel;
            if (context != null)
            {
                if (context.Current == PreviouseValue)
                {
                    return;
                }

                // Switches from the previously applied operation to the newly selected one. The
                // matching point value is then reset.
                context.SwitchOperation(context.Current, PreviouseValue);
                PreviouseValue = context.Current;
                PreviousepointValue = null;
            }
        }

        private void ListViewKeyUp(object sender, KeyEventArgs e)
        {
            var context = DataContext as MsiViewModel;
            if (context != null)
            {
                if (e.Key == Key.Up || e.Key == Key.Down)
                {
                    // Arrow keys move the selection without a mouse-up, so the view jumps here to
                    // keep the displayed state in sync.
                    context.JumpToSelected(context.Current);
                }
            }
        }

        private void Grid_Expanded(object sender, RoutedEventArgs e)
        {
            var grid = sender as Grid;
            if (grid != null)
            {
                // Row 2 holds the expander. Expanding lifts the 30-pixel cap set on collapse and
                // restores the last known height.
                grid.RowDefinitions[2].MaxHeight = 800;
                // A stored height of zero means nothing was measured, so the row keeps its auto
                // size.
                if (!previousHeight.Equals(0))
                {
                    grid.RowDefinitions[2].Height = new GridLength(previousHeight);
                }
            }
        }

        private void Grid_Collapsed(object sender, RoutedEventArgs e)
        {
            var grid = sender as Grid;
            if (grid != null)
            {
                // Auto height plus a 30-pixel cap shrinks the row to the header. The ActualHeight
                // read next is the layout height from before the collapse is laid out.
                grid.RowDefinitions[2].Height = GridLength.Auto;
                grid.RowDefinitions[2].MaxHeight = 30;
                previousHeight = grid.RowDefinitions[2].ActualHeight;
            }
        }

        private void OperationList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (OperationList.SelectedIndex >= 0)
            {
                OperationList.ScrollIntoView(OperationList.Items[OperationList.SelectedIndex]);
            }
        }

        private void IceValidation_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var context = DataContext as MsiViewModel;
            if (context != null)
            {
                // Copying takes the selected results; the view model cannot bind to SelectedItems.
                context.SelectedResultItems = this.IceResults.SelectedItems.Cast<MsiIceValidationResultExt>().ToList();
            }
        }

        private void IceValidation_RowClick(object sender, MouseButtonEventArgs e)
        {
            var context = DataContext as MsiViewModel;
            if (context != null)
            {
                // A click on a result shows its table, row and column.
                context.SelectValidationResultSourceCommand.Execute(((DataGridRow)sender).Item);
            }
        }

        private void IceValidation_RequestIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            /* Hack for FullRow selection of DataGrid CurrentRow. Mouse position in RowHeader 
             * cause that DataGrid requests current scroll position back to its CurrentRow.
             * Expander Content is changed, but DataGrid is in its previous position */
            e.Handled = true;
        }
    }
}
