/*
 * Provides the attached AutoScrollToSelectedItem property for ListBox and DataGrid. Setting it
 * true subscribes static handlers that scroll the selection into view whenever it changes, and for
 * a ListBox also whenever its visibility changes; setting it false removes them. For a DataGrid
 * with several rows selected, the last selected item is scrolled to. With a single MsiRowView row,
 * its SelectedColumn, when set, names a column that is made current and scrolled to, and is then
 * cleared so it applies only once. Controls of any other type are ignored.
 */
using System.Windows;
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    /// <summary>
    /// Defines attached DependecyProperties for ItemsControl
    /// </summary>
    public class ItemsControlExtensions : DependencyObject
    {
        /// <summary>
        /// The change callback runs only when the value actually changes, so setting true twice
        /// does not subscribe the handlers twice.
        /// </summary>
        public static readonly DependencyProperty AutoScrollToSelectedItemProperty =
            DependencyProperty.RegisterAttached("AutoScrollToSelectedItem", typeof(bool), typeof(ItemsControlExtensions),
                                                new UIPropertyMetadata(false, OnAutoScrollToSelectedItemChanged));
        /// <summary>
        /// Gets the attached value for the specified dependency object.
        /// </summary>
        /// <param name="dependencyObject">The dependency object for which the property is retrieved. 
        /// This property should be ListBox or DataGrid.</param>
        public static bool GetAutoScrollToSelectedItem(DependencyObject dependencyObject)
        {
            return (bool)dependencyObject.GetValue(AutoScrollToSelectedItemProperty);
        }

        /// <summary>
        /// Sets the attached value for the specified dependency object.
        /// </summary>
        /// <param name="dependencyObject">The dependency object for which the property is retrieved.
        /// This property should be ListBox or DataGrid.</param>
        /// <param name="value">Property value</param>
        public static void SetAutoScrollToSelectedItem(DependencyObject dependencyObject, bool value)
        {
            dependencyObject.SetValue(AutoScrollToSelectedItemProperty, value);
        }

        /// <summary>
        /// Shared by both handlers; a null sender, from a control that is not an ItemsControl, does
        /// nothing.
        /// </summary>
        private static void AutoScrollToSelectedItem(ItemsControl itemsControl)
        {
            if (itemsControl != null && itemsControl.Items != null)
            {
                if (itemsControl is ListBox)
                {
                    ListBox listBox = itemsControl as ListBox;
                    if (listBox.SelectedItem != null)
                        listBox.ScrollIntoView(listBox.SelectedItem);
                }
                else if (itemsControl is DataGrid)
                {
                    DataGrid dataGrid = itemsControl as DataGrid;
                    if (dataGrid.SelectedItem != null)
                    {
                        // if select mode is multiple selection
                        if (dataGrid.SelectedItems != null && dataGrid.SelectedItems.Count > 1)
                        {
                            // The last entry of SelectedItems is scrolled to, not SelectedItem.
                            var currentItem = dataGrid.SelectedItems[dataGrid.SelectedItems.Count - 1];
                            if (currentItem != null)
                                dataGrid.ScrollIntoView(currentItem);
                        }
                            // in single selection mode
                        else
                        {
                            MsiRowView msiRowView = dataGrid.SelectedItem as MsiRowView;
                            // A result of -1 means there is no MsiRowView or no requested column,
                            // and then only the row is scrolled into view.
                            int columnIndex = GetColumnNumber(msiRowView);

                            if (columnIndex >= 0)
                            {
                                // The column is found by its data index, so reordered columns
                                // still make the requested column current.
                                DataGridColumn column = dataGrid.Columns[columnIndex];
                                // Only a column with a display position inside the grid's column
                                // count is made current.
                                if (column.DisplayIndex >= 0 && column.DisplayIndex < dataGrid.Columns.Count)
                                {
                                    dataGrid.CurrentColumn = column;
                                    dataGrid.ScrollIntoView(dataGrid.SelectedItem, dataGrid.CurrentColumn);
                                }
                            }
                            else
                                dataGrid.ScrollIntoView(dataGrid.SelectedItem);
                        }
                    }
                }
            }
        }

        private static void OnAutoScrollToSelectedItemChanged(DependencyObject dependencyObject,
                                                              DependencyPropertyChangedEventArgs e)
        {
            ItemsControl itemsControl = dependencyObject as ItemsControl;

            if (itemsControl != null)
            {
                ItemCollection items = itemsControl.Items;

                if (items != null)
                {
                    // Adding and removing the same static method keeps the handler count balanced
                    // per control.
                    bool doAutoScroll = (bool) e.NewValue;

                    // Static handlers, so the removals below match the handlers added earlier.
                    SelectionChangedEventHandler handler = OnSelectionChanged;

                    if (doAutoScroll)
                    {
                        if (itemsControl is ListBox)
                        {
                            ListBox listBox = itemsControl as ListBox;
                            listBox.SelectionChanged += handler;
                            // Only a ListBox also re-scrolls when it becomes visible or hidden.
                            listBox.IsVisibleChanged += OnIsVisibleChanged;
                        }
                        else if (itemsControl is DataGrid)
                        {
                            DataGrid dataGrid = itemsControl as DataGrid;
                            dataGrid.SelectionChanged += handler;
                        }
                    }
                    else
                    {
                        if (itemsControl is ListBox)
                        {
                            ListBox listBox = itemsControl as ListBox;
                            listBox.SelectionChanged -= handler;
                            listBox.IsVisibleChanged -= OnIsVisibleChanged;
                        }
                        else if (itemsControl is DataGrid)
                        {
                            DataGrid dataGrid = itemsControl as DataGrid;
                            dataGrid.SelectionChanged -= handler;
                        }
                    }
                }
            }
        }

        private static void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            AutoScrollToSelectedItem(sender as ItemsControl);
        }

        private static void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            AutoScrollToSelectedItem(sender as ItemsControl);
        }

        /// <summary>
        /// Matches SelectedColumn against each cell's ColumnName in table-column order. For
        /// example, with SelectedColumn "Name" and the cell at index 2 named "Name", it returns 2.
        /// </summary>
        private static int GetColumnNumber(MsiRowView msiRowView)
        {
            int columnIndex = -1;
            // An item that is not an MsiRowView has no column request.
            if (msiRowView == null)
            {
                return columnIndex;
            }

            for (int i = 0; i < msiRowView.Row.Table.Columns.Count; i++)
            {
                MsiCellView cellView = msiRowView[i];
                if (msiRowView.SelectedColumn != null && msiRowView.SelectedColumn.Equals(cellView.ColumnName))
                {
                    columnIndex = i;
                    // Cleared on match, so later selection changes do not keep forcing the same
                    // column current.
                    msiRowView.SelectedColumn = null;
                    break;
                }
            }
            return columnIndex;
        }
    }
}
