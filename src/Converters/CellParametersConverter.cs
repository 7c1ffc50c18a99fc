using System;
using System.Globalization;
using System.Windows.Data;
using Tordadex.MsiEditor.Wpf.Controls;

namespace Tordadex.MsiEditor.Wpf.Converters
{
    /// <summary>
    /// Joins a cell's table name, row index and column name (in that order) into the
    /// CellParameters that the cell commands take. A part that is not bound yet is left empty,
    /// and a missing row index is -1.
    /// </summary>
    public class CellParametersConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return new CellParameters
            {
                TableName = values[0] as string,
                RowIndex = values[1] is int ? (int)values[1] : -1,
                ColumnName = values[2] as string
            };
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
