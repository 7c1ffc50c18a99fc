using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Tordadex.MsiEditor.Wpf.Converters
{
    /// <summary>
    /// Class to hide empty custom actions rows
    /// </summary>
    public class MvcVisibilityForCustomRow: IMultiValueConverter
    {
        /// <summary>
        /// Convert method to hide empty custom actions rows
        /// </summary>
        /// <param name="values">
        /// In values array:
        /// on index 0 - [string] custom action type,
        /// on index 1 - [bool] custom action is empty
        /// </param>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Unset bindings keep the row visible, so rows are never hidden before the data
            // arrives.
            if (values.Any(value => value == null || Equals(value, DependencyProperty.UnsetValue))) 
                return Visibility.Visible;

            bool rowIsEmpty;
            // Index 0 is never read; only the emptiness flag decides. Values that do not parse as
            // a boolean leave the row visible.
            if (bool.TryParse(values[1].ToString(), out rowIsEmpty))
            {
                if (rowIsEmpty) return Visibility.Collapsed;
            }
            return Visibility.Visible;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
