/*
 * Multi-value converter that collapses a cell's text when a custom-table cell holds an empty
 * string or the literal "<null>". In every other case the text stays visible.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Tordadex.MsiEditor.Wpf.Converters
{
    public class EmptyValueToInvisible : IMultiValueConverter
    {

        #region Implementation of IMultiValueConverter

        public object Convert( object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            // Any null or unset binding value yields Visible, so collapsing happens only when
            // every input is present.
            if ( values.Any( el => el == null || el == DependencyProperty.UnsetValue ) )
                return Visibility.Visible;
            var cell = values[0] as Controls.CellTextBlock;
            // Only cells whose Table is an MsiCustomTable can be collapsed; cells of other tables
            // always show their text.
            if ( cell != null && cell.Table is MsiCustomTable )
            {
                var str = values[1] as String;
                if ( str == null || string.IsNullOrEmpty( str ) || str == @"<null>" )
                {
                    return Visibility.Collapsed;
                }
            }
            return Visibility.Visible;
        }

        public object[] ConvertBack( object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture )
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
