/*
 * Multi-value converter that decides whether a column's ShowHex or ShowDec menu item appears
 * checked. It finds the column in the bound table by the grid column's header text and reads that
 * column's ShowHex flag.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace Tordadex.MsiEditor.Wpf.Converters
{
    public class DecHexViewMenuCheckedConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Exactly four values are expected: the table, the grid column, the menu tag and a
            // fourth that is not read here. Any other count gives false.
            if (values != null && values.Length == 4)
            {
                var table = values[0] as MsiTable;
                var dataGridColumn = values[1] as DataGridColumn;
                var tag = values[2].ToString();

                if (table == null || dataGridColumn == null || dataGridColumn.Header == null || string.IsNullOrEmpty(tag))
                {
                    return false;
                }
                var columnName = dataGridColumn.Header.ToString();
                // ShowHex and ShowDec are opposite states of one flag, so for a column with
                // ShowHex true the hex item is checked and the decimal item is not.
                if (tag == "ShowHex")
                {
                    var column = table.Columns[columnName];
                    if (column != null)
                        return column.ShowHex;
                }
                if (tag == "ShowDec")
                {
                    var column = table.Columns[columnName];
                    if (column != null)
                        return !column.ShowHex;
                }
            }
            return false;

        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // Returns an empty array, so nothing flows back to the bound sources.
            return new object[0];
        }
    }
}
