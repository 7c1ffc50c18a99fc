using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.Controls.GridViewSorting
{
    /// <summary>
    /// Sorting of a ListView with a GridView by clicking column headers. Set AutoSort on the
    /// ListView and PropertyName, the item property to sort by, on each sortable GridViewColumn.
    /// The first click on a header sorts ascending, the next click on the same header descending.
    /// </summary>
    public static class GridViewSort
    {
        public static readonly DependencyProperty AutoSortProperty = DependencyProperty.RegisterAttached(
            "AutoSort",
            typeof(bool),
            typeof(GridViewSort),
            new PropertyMetadata(false, AutoSortPropertyChanged));

        public static readonly DependencyProperty PropertyNameProperty = DependencyProperty.RegisterAttached(
            "PropertyName",
            typeof(string),
            typeof(GridViewSort));

        public static bool GetAutoSort(ListView listView)
        {
            return (bool)listView.GetValue(AutoSortProperty);
        }

        public static void SetAutoSort(ListView listView, bool value)
        {
            listView.SetValue(AutoSortProperty, value);
        }

        public static string GetPropertyName(GridViewColumn column)
        {
            return (string)column.GetValue(PropertyNameProperty);
        }

        public static void SetPropertyName(GridViewColumn column, string value)
        {
            column.SetValue(PropertyNameProperty, value);
        }

        /// <summary>
        /// Removes any sort, so the list shows its items in their source order again.
        /// </summary>
        public static void ResetSorting(ListView listView)
        {
            listView.Items.SortDescriptions.Clear();
        }

        private static void AutoSortPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            var listView = dependencyObject as ListView;
            if (listView == null)
            {
                return;
            }

            listView.RemoveHandler(GridViewColumnHeader.ClickEvent, new RoutedEventHandler(ColumnHeaderClick));
            if ((bool)e.NewValue)
            {
                listView.AddHandler(GridViewColumnHeader.ClickEvent, new RoutedEventHandler(ColumnHeaderClick));
            }
        }

        private static void ColumnHeaderClick(object sender, RoutedEventArgs e)
        {
            var listView = (ListView)sender;
            var header = e.OriginalSource as GridViewColumnHeader;
            if (header == null || header.Column == null)
            {
                return;
            }

            string propertyName = GetPropertyName(header.Column);
            if (string.IsNullOrEmpty(propertyName))
            {
                return;
            }

            SortDescriptionCollection sorts = listView.Items.SortDescriptions;
            ListSortDirection direction = ListSortDirection.Ascending;
            if (sorts.Count > 0 && sorts[0].PropertyName == propertyName && sorts[0].Direction == ListSortDirection.Ascending)
            {
                direction = ListSortDirection.Descending;
            }

            sorts.Clear();
            sorts.Add(new SortDescription(propertyName, direction));
        }
    }
}
