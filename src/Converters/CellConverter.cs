using System;
using System.Globalization;
using System.Windows.Data;

namespace Tordadex.MsiEditor.Wpf.Converters
{
    /// <summary>
    /// Gives a grid cell its display value: a null cell shows as "&lt;null&gt;", the marker the
    /// cell editors and validation treat as a missing value; any other value is passed on.
    /// </summary>
    public class CellConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || value is DBNull)
            {
                return "<null>";
            }

            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
