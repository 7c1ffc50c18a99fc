/*
 * Code-behind for the grid that shows one MSI table. The view model talks to the view through its
 * Refresh and IncorrectCell events, which are wired on Loaded. The view reports row selection, the
 * TargetPath sort and typed characters back to the view model. A rejected cell value is shown as a
 * tooltip for a type mismatch or a duplicate key, and the cell is put back into edit with that
 * value. GetRow and GetCell find containers through the item container generator and scroll the
 * grid when a row or cell is virtualized away. Column header popups list filter values, and their
 * menu entries sort, switch number display or clear filters.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

using Tordadex.MsiEditor.Wpf.Controls;
using Tordadex.MsiEditor.Wpf.ViewModels;

namespace Tordadex.MsiEditor.Wpf.Views
{
    using EventHandler = System.EventHandler;

    /// <summary>
    /// Interaction logic for MsiTableView.xaml
    /// </summary>
    public partial class MsiTableView
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MsiTableView"/> class.
        /// </summary>
        public MsiTableView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Handles the Sorting event of the MsiDataGrid control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Controls.DataGridSortingEventArgs"/> instance containing the event data.</param>
        private void MsiDataGridSorting(object sender, DataGridSortingEventArgs e)
        {
            // Only the TargetPath column skips the DataGrid's own sort; setting Handled stops the
            // built-in sort so the view model's command can order the rows instead.
            if (e.Column.Header.ToString() == "TargetPath")
            {
                e.Handled = true;
                // The direction toggles: Ascending becomes Descending, and null or Descending
                // becomes Ascending, so the first click sorts ascending.
                switch (e.Column.SortDirection)
                {
                    case ListSortDirection.Ascending:
                        e.Column.SortDirection = ListSortDirection.Descending;
                        break;
                    default:
                        e.Column.SortDirection = ListSortDirection.Ascending;
                        break;
                }

                // If the sender is not an MsiDataGrid or its DataContext is not an
                // MsiTableViewModel, the header arrow still flips but no rows are reordered.
                var grid = sender as MsiDataGrid;
                if (grid != null)
                {
                    var context = grid.DataContext as MsiTableViewModel;
                    if (context != null)
                    {
                        // The column's direction is updated before this call, so the command
                        // receives the new direction, not the old one.
                        context.SortTargetPathCommand.Execute(e.Column.SortDirection);
                    }
                }
            }
        }

        /// <summary>
        /// Handles the Executed event of the command CopyCell.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private void CopyCell_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The direct cast expects the view's DataContext to be an MsiTableViewModel; any other
            // type throws here.
            var msiModel = (MsiTableViewModel)DataContext;
            msiModel.CopyCell();
        }

        /// <summary>
        /// Refreshes the grid when the view model raises its Refresh event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        protected void Refresh(object sender, EventArgs e)
        {
            // Edit is cancelled first because ItemCollection.Refresh throws while an edit
            // transaction is open on the grid.
            dgTable.CancelEdit();
            dgTable.Items.Refresh();
        }

        /// <summary>
        /// Handles the IncorrectCell event.
        /// </summary>
        /// <param name="e">The e. Is the cell value type mismatcher for current column type.</param>
        protected void IncorrectCell(IncorrectCellTypeEventArgs e)
        {
            // GetCell may scroll the grid to bring the row and column into view; a null result
            // means the cell still has no container, so nothing is shown.
            var cell = GetCell(e.Row, e.Column);
            if (cell == null)
            {
                return;
            }

            // The cell's content is expected to be a CellControl, and its Type and Size drive the
            // type check below.
            var cc = (CellControl)cell.Content;
            if (cc == null)
            {
                return;
            }

            string toolTipContent;
            // A non-empty toolTipContent means the new value does not fit the column's type or
            // size; that text becomes the tooltip.
            ValidationHelper.CheckColumnTypes(e.NewValue, cc.Type, out toolTipContent, cc.Size);
            if (!string.IsNullOrEmpty(toolTipContent))
            {
                var tooltip = new ToolTip();
                tooltip.Content = toolTipContent;
                tooltip.PlacementTarget = cc;
                tooltip.Placement = PlacementMode.Bottom;
                tooltip.IsOpen = true;
                cell.ToolTip = tooltip;
            }

            // A duplicate-key tooltip replaces the type tooltip when both apply, so only the
            // duplicate message is visible.
            if (IsSameValue(e.rowR.Table.Rows, e.rowR.Table.Columns[e.Column], e.rowR.IndexOf, e.NewValue))
            {
                var tooltip1 = new ToolTip();
                tooltip1.Content = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueSameName");
                tooltip1.PlacementTarget = cc;
                tooltip1.Placement = PlacementMode.Bottom;
                tooltip1.IsOpen = true;
                cell.ToolTip = tooltip1;
            }

            // The tooltip stays open until the cell loses focus, when cellControl_LostFocus
            // removes it.
            cell.LostFocus += cellControl_LostFocus;
            // The rejected value is written into the control anyway, and the grid goes back into
            // edit so the value stays in the cell for correction.
            cc.UnsafeUpdate(e.NewValue);
            dgTable.BeginEdit();
        }

        private void cellControl_LostFocus(object sender, RoutedEventArgs e)
        {
            var cell = (DataGridCell)sender;
            cell.ToolTip = null;
        }

        /// <summary>
        /// Builds the edited row's composite key and checks it against every other row. Non-key
        /// columns always report no clash. For key columns Directory and Component with values
        /// "INSTALLDIR" and "Comp1", editing Component to "Comp2" gives "INSTALLDIRComp2". That key
        /// is compared with each row's Keys joined with no separator. The row at index itself is
        /// skipped.
        /// </summary>
        private bool IsSameValue(MsiRowCollection msiRowCollection, MsiColumn column, int index, string content)
        {
            if (!column.IsKeyColumn)
            {
                return false;
            }

            var keys = string.Empty;
            // Key columns are read in table order, and the edited column contributes the new
            // content instead of its stored value.
            for (int i = 0; i < msiRowCollection[index].Table.KeyColumns.Count; i++)
            {
                var c = msiRowCollection[index].Table.KeyColumns[i];
                keys += c.IndexOf == column.IndexOf ? content : msiRowCollection[index][c.ColumnName].ToString();
            }

            for (int i = 0; i < msiRowCollection.Count; i++)
            {
                // Rows are compared by whole-string equality of the joined keys; the first match
                // from another row returns true.
                var key = string.Join(string.Empty, msiRowCollection[i].Keys);
                if (keys == key && index != i)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Handles the Loaded event of the UserControl.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Events are only wired here, so Refresh and IncorrectCell reach this view only once
            // it has loaded with an MsiTableViewModel as DataContext.
            var model = (MsiTableViewModel)DataContext;
            if (model == null)
            {
                return;
            }

            model.Refresh += Refresh;
            model.IncorrectCell += IncorrectCell;
        }

        /// <summary>
        /// Handles the SelectionChanged event of the dgTable control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Controls.SelectionChangedEventArgs"/> instance containing the event data.</param>
        private void dgTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var model = (MsiTableViewModel)DataContext;
            if (model == null)
            {
                return;
            }

            // SelectedRows is rebuilt from scratch on each change so it mirrors
            // dgTable.SelectedItems exactly; every selected item must be an MsiRowView for the
            // loop cast.
            model.SelectedRows.Clear();
            foreach (MsiRowView item in dgTable.SelectedItems)
            {
                model.SelectedRows.Add(item);
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first descendant assignable to T,
        /// checking each child before its subtree, or null when none exists.
        /// </summary>
        private static T GetVisualChild<T>(Visual parent) where T : Visual
        {
            T resultChild = null;
            var numVisuals = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < numVisuals; i++)
            {
                var v = (Visual)VisualTreeHelper.GetChild(parent, i);
                resultChild = v as T;
                if (resultChild == null)
                {
                    resultChild = GetVisualChild<T>(v);
                }

                if (resultChild != null)
                {
                    break;
                }
            }

            return resultChild;
        }

        /// <summary>
        /// Gets the cell.
        /// </summary>
        /// <param name="row">The row.</param>
        /// <param name="column">The column.</param>
        /// <returns>The cell at the given row and column, or null.</returns>
        public DataGridCell GetCell(int row, int column)
        {
            // The cell is taken from the row's DataGridCellsPresenter by column index. With column
            // virtualization the cell may not be generated, so the grid scrolls to that column and
            // asks once more. The result can still be null.
            var rowContainer = GetRow(row);
            if (rowContainer != null)
            {
                var presenter = GetVisualChild<DataGridCellsPresenter>(rowContainer);
                if (presenter == null)
                {
                    return null;
                }

                var cell = (DataGridCell)presenter.ItemContainerGenerator.ContainerFromIndex(column);
                if (cell == null)
                {
                    dgTable.ScrollIntoView(rowContainer.Item, dgTable.Columns[column]);
                    cell = (DataGridCell)presenter.ItemContainerGenerator.ContainerFromIndex(column);
                }

                return cell;
            }

            return null;
        }

        /// <summary>
        /// Gets the row.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns>The row by given index.</returns>
        public DataGridRow GetRow(int index)
        {
            // With row virtualization off-screen rows have no container; scrolling the item into
            // view and asking again covers that case. Items[index] throws when index is outside
            // the item range.
            var row = (DataGridRow)dgTable.ItemContainerGenerator.ContainerFromIndex(index);
            if (row == null)
            {
                dgTable.ScrollIntoView(dgTable.Items[index]);
                row = (DataGridRow)dgTable.ItemContainerGenerator.ContainerFromIndex(index);
            }

            return row;
        }

        private void UserControlMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // An empty grid has no current cell to commit, so the click is ignored.
            if (dgTable == null || dgTable.Items.Count < 1)
            {
                return;
            }

            SetsEditimgMode();
        }

        /// <summary>
        /// Commits an edit still open in the current cell when the user clicks elsewhere in the
        /// control. Rows with a negative IndexOf and MsiCustomFileRow rows are left alone.
        /// </summary>
        private void SetsEditimgMode()
        {
            if (dgTable.CurrentCell.Column == null)
            {
                return;
            }

            var row = dgTable.CurrentCell.Item as MsiRowView;
            var index = dgTable.Columns.IndexOf(dgTable.CurrentCell.Column);

            if (row != null && index >= 0)
            {
                if (row.IndexOf < 0 || row.Row is MsiCustomFileRow)
                {
                    return;
                }

                var cell = GetCell(dgTable.Items.IndexOf(row), index);

                if (cell == null || !cell.IsEditing)
                {
                    return;
                }

                // The cell leaves edit mode first. Selection is cut down to the single item at the
                // saved SelectedIndex, and only then is the edit committed and the items
                // refreshed.
                cell.IsEditing = false;
                var savedIndex = dgTable.SelectedIndex;
                dgTable.SelectedItems.Clear();
                // The saved index is checked against the item count before it is reused as the
                // selected item.
                if (savedIndex < dgTable.Items.Count)
                {
                    dgTable.SelectedItem = dgTable.Items[savedIndex];
                }

                // Refresh follows CommitEdit because refreshing while the edit transaction is open
                // would throw.
                dgTable.CommitEdit();
                dgTable.Items.Refresh();
            }
        }

        private void DgTableKeyUp(object sender, KeyEventArgs e)
        {
            var context = DataContext as MsiTableViewModel;
            if (context == null)
            {
                return;
            }

            // The cast throws for a sender of another type, so the null check only covers a null
            // sender.
            var grid = (MsiDataGrid)sender;
            if (grid == null)
            {
                return;
            }

            // Type-to-search runs only when the grid has a current column.
            if (grid.CurrentCell.Column != null)
            {
                CheckKeyValue(context, grid, e);
            }
        }

        /// <summary>
        /// Turns key releases into characters for the view model's SearchByPattern while the grid
        /// is not editing. Only the left Ctrl and left Shift keys are checked. Left Ctrl suppresses
        /// the search. Left Shift maps OEM and digit keys through the shifted characters of the US
        /// layout.
        /// </summary>
        private void CheckKeyValue(MsiTableViewModel context, MsiDataGrid grid, KeyEventArgs e)
        {
            if (!grid.IsInEditingMode)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl))
                {
                    return;
                }

                if (Keyboard.IsKeyDown(Key.LeftShift))
                {
                    // Shifted keys missing from this table, such as letters, fall through to the
                    // unshifted mapping below; a shifted letter is sent under its key name, for
                    // example "A".
                    switch (e.Key.ToString())
                    {
                        case "OemPeriod":
                            context.SearchByPattern(grid, ">");
                            return;
                        case "OemMinus":
                            context.SearchByPattern(grid, "_");
                            return;
                        case "OemComma":
                            context.SearchByPattern(grid, "<");
                            return;
                        case "Oem1":
                            context.SearchByPattern(grid, ":");
                            return;
                        case "OemQuestion":
                            context.SearchByPattern(grid, "?");
                            return;
                        case "Oem3":
                            context.SearchByPattern(grid, "~");
                            return;
                        case "OemOpenBrackets":
                            context.SearchByPattern(grid, "{");
                            return;
                        case "Oem5":
                            context.SearchByPattern(grid, "|");
                            return;
                        case "Oem6":
                            context.SearchByPattern(grid, "}");
                            return;
                        case "OemQuotes":
                            context.SearchByPattern(grid, "\"");
                            return;
                        case "OemPlus":
                            context.SearchByPattern(grid, "+");
                            return;
                        case "D0":
                            context.SearchByPattern(grid, ")");
                            return;
                        case "D9":
                            context.SearchByPattern(grid, "(");
                            return;
                        case "D8":
                            context.SearchByPattern(grid, "*");
                            return;
                        case "D7":
                            context.SearchByPattern(grid, "&");
                            return;
                        case "D6":
                            context.SearchByPattern(grid, "^");
                            return;
                        case "D5":
                            context.SearchByPattern(grid, "%");
                            return;
                        case "D4":
                            context.SearchByPattern(grid, "$");
                            return;
                        case "D3":
                            context.SearchByPattern(grid, "#");
                            return;
                        case "D2":
                            context.SearchByPattern(grid, "@");
                            return;
                        case "D1":
                            context.SearchByPattern(grid, "!");
                            return;
                    }
                }

                string intKey;
                // Letter keys have one-character names such as "A", which are sent as they are.
                if (e.Key.ToString().Length == 1 && Regex.IsMatch(e.Key.ToString(), "[a-zA-Z]"))
                {
                    context.SearchByPattern(grid, e.Key.ToString());
                }
                else if (e.Key.ToString().Length == 2 && e.Key.ToString().ElementAt(0) == 'D' &&
                         Regex.IsMatch(intKey = e.Key.ToString().ElementAt(1).ToString(CultureInfo.InvariantCulture), "[0-9]"))
                {
                    context.SearchByPattern(grid, intKey);
                }
                else if (e.Key.ToString().StartsWith("NumPad"))
                {
                    context.SearchByPattern(grid, e.Key.ToString().ElementAt(6).ToString(CultureInfo.InvariantCulture));
                }
                else if (e.Key.ToString().Length > 2)
                {
                    switch (e.Key.ToString())
                    {
                        case "OemPeriod":
                            context.SearchByPattern(grid, ".");
                            break;
                        case "OemMinus":
                            context.SearchByPattern(grid, "-");
                            break;
                        case "OemPlus":
                            context.SearchByPattern(grid, "=");
                            break;
                        case "OemComma":
                            context.SearchByPattern(grid, ",");
                            break;
                        case "Space":
                            context.SearchByPattern(grid, " ");
                            break;
                        case "Oem1":
                            context.SearchByPattern(grid, ";");
                            break;
                        case "OemQuestion":
                            context.SearchByPattern(grid, "/");
                            break;
                        case "Oem3":
                            context.SearchByPattern(grid, "`");
                            break;
                        case "OemOpenBrackets":
                            context.SearchByPattern(grid, "[");
                            break;
                        case "Oem5":
                            context.SearchByPattern(grid, "\\");
                            break;
                        case "Oem6":
                            context.SearchByPattern(grid, "]");
                            break;
                        case "OemQuotes":
                            context.SearchByPattern(grid, "'");
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        private void DgTable_OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // A vertical offset of exactly zero skips the width handling, even when the scroll was
            // horizontal.
            if (e.VerticalOffset.Equals(0))
            {
                return;
            }

            var grid = sender as MsiDataGrid;
            if (grid == null)
            {
                return;
            }

            // Widths are fixed first and then stored, so the storage receives the fixed widths.
            grid.FixColumnsWidth();
            grid.UpdateColumnWidthStorage();
        }

        /// <summary>
        /// Popup keydown. Closes popup on Esc
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Windows.Input.KeyEventArgs"/> instance containing the event data.</param>
        private void PopupKeyDown(object sender, KeyEventArgs e)
        {
            var popup = sender as Popup;
            if (popup != null && e.Key == Key.Escape)
            {
                popup.IsOpen = false;
            }
        }

        /// <summary>
        /// Popup loaded.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void PopupLoaded(object sender, RoutedEventArgs e)
        {
            // A WPF Popup does not follow its owner window when the window moves or resizes.
            // Nudging HorizontalOffset by one and back makes it recompute its position against the
            // placement target.
            var popup = sender as Popup;
            if (popup != null)
            {
                var window = Window.GetWindow(popup);
                if (window != null)
                {
                    window.LocationChanged += (locChangedSender, locEvents) =>
                    {
                        var offset = popup.HorizontalOffset;
                        popup.HorizontalOffset = offset + 1;
                        popup.HorizontalOffset = offset;
                    };

                    window.SizeChanged += (sizeChangedSender, sizeEvents) =>
                    {
                        var offset = popup.HorizontalOffset;
                        popup.HorizontalOffset = offset + 1;
                        popup.HorizontalOffset = offset;
                    };
                }
            }
        }

        /// <summary>
        /// Menu clicks bubble up from the FiltersView, so the clicked MenuItem is e.OriginalSource
        /// and the column is the FiltersView's DataContext. The popup closes after the action
        /// unless left Ctrl is held, which allows several filter values to be toggled in one
        /// opening.
        /// </summary>
        private void FiltersViewClick(object sender, RoutedEventArgs e)
        {
            var c = sender as FiltersView;
            var item = e.OriginalSource as MenuItem;
            var viewModel = this.DataContext as MsiTableViewModel;
            if (c != null && item != null && viewModel != null)
            {
                // The entry clicked tells the action: a filter value is selected or cleared, the
                // fixed entries act on the column.
                var column = c.DataContext as DataGridColumn;
                // A filter entry toggles its IsSelected flag, then the table layout and the list
                // are updated so the check marks and visible rows match.
                var filter = item.DataContext as FilterItem;
                if (filter != null)
                {
                    filter.IsSelected = !filter.IsSelected;
                    viewModel.Table.UpdateLayout();
                    c.FiltersList.Items.Refresh();
                }
                else if (item.Name == "SortAscending" || item.Name == "SortDescending")
                {
                    // Fixed entries are told apart by their x:Name in the menu markup.
                    viewModel.SortColumn(column, item.Name == "SortAscending" ? ListSortDirection.Ascending : ListSortDirection.Descending);
                }
                else if (item.Name == "ShowDec" || item.Name == "ShowHex")
                {
                    viewModel.ShowHex(column, item.Name == "ShowHex");
                }
                else if (item.Name == "ClearFilter")
                {
                    viewModel.ClearFilter(column);
                    c.FiltersList.Items.Refresh();
                }
            }

            if (c != null)
            {
                // GetParent climbs the logical parents of the FiltersView; a popup's child reports
                // the popup as its logical parent.
                var popup = GetParent<Popup>(c) as Popup;
                if (popup != null && !Keyboard.IsKeyDown(Key.LeftCtrl))
                {
                    popup.IsOpen = false;
                }
            }
        }

        /// <summary>
        /// Fills the column's menu with the column's filter values when it opens.
        /// </summary>
        private void PopupOpened(object sender, EventArgs e)
        {
            // The filter values are rebuilt on every opening from the table's default view, using
            // the column header text as the column name, so they reflect the current rows.
            var filters = ((Popup)sender).Child as FiltersView;
            var column = filters == null ? null : filters.DataContext as DataGridColumn;
            var viewModel = this.DataContext as MsiTableViewModel;
            if (column != null && viewModel != null && viewModel.Table != null)
            {
                filters.FiltersList.ItemsSource = viewModel.Table.DefaultView.GetFilterItems(column.Header.ToString());
            }
        }

        /// <summary>
        /// Walks up the logical tree through FrameworkElement.Parent and returns the first element
        /// whose runtime type is exactly T; subclasses do not match. Returns null when a parent is
        /// missing or is not a FrameworkElement.
        /// </summary>
        private FrameworkElement GetParent<T>(FrameworkElement element)
        {
            if (element.GetType() == typeof(T))
            {
                return element;
            }

            var frameworkElement = element.Parent as FrameworkElement;
            return frameworkElement != null ? GetParent<T>(frameworkElement) : null;
        }
    }
}
