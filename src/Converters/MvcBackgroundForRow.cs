/*
 * Chooses a row's background brush. It looks up the row in the current package by table name and
 * key. When that row is marked deleted or selected-modified, it uses the configured deleted-row
 * style's background; otherwise it uses the DefaultListViewItemBackground resource.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Tordadex.MsiEditor.Wpf.Controls;
using Tordadex.MsiEditor.Wpf.Configuration;

namespace Tordadex.MsiEditor.Wpf.Converters
{
    public class MvcBackgroundForRow : IMultiValueConverter
    {
        #region Implementation of IMultiValueConverter

        public object Convert( object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            var normalBack = Application.Current.Resources["DefaultListViewItemBackground"] as SolidColorBrush;
            // These inputs fall back to the normal brush: any null or empty value, a first value
            // that does not parse as a boolean, an unknown table, or an unknown row key.
            if (values.Any(value => value == null || String.IsNullOrEmpty(value.ToString()))) return normalBack;
            bool isDeleted;
            if (!Boolean.TryParse(values[0].ToString(), out isDeleted)) return normalBack;
            var tableName = values[1];
            var rowKey = values[2].ToString();
            // Expected values are a boolean flag, the table name compared with Equals, and the row
            // key string passed to GetByKeys.
            var table = GeneralConfig.MainWindowViewModel.CurrentView.Msi.Tables.FirstOrDefault(el => Equals(el.TableName, tableName));
            if (table == null) return normalBack;
            var currentRow = table.Rows.GetByKeys(rowKey);
            if ( currentRow == null ) return normalBack;
            // Both ModifiedDeleted and ModifiedSelectedRow get the RowDeletedStyle background; if
            // no such style is configured, the normal brush is kept.
            if (currentRow.RowState == MsiRowState.ModifiedDeleted || currentRow.RowState == MsiRowState.ModifiedSelectedRow)
            {

                var style =
                    GeneralConfig.CustomStyles.FirstOrDefault(
                        x => x.Name == CustomStyleName.RowDeletedStyle);
                if (style != null)
                {
                    return style.Background;
                }
                return normalBack;
            }
            return normalBack;
        }

        public object[] ConvertBack( object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture )
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
