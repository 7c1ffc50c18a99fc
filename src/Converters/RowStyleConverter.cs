using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Tordadex.MsiEditor.Wpf.Controls;

namespace Tordadex.MsiEditor.Wpf.Converters
{
    /// <summary>
    /// Gives a grid row the application style of its state (MsiRowState): a new row
    /// RowAddedStyle; a deleted row RowDeletedStyle, and so ModifiedDeleted and
    /// ModifiedSelectedRow rows too, as the row references list colours them. Other rows get no
    /// style of their own.
    /// </summary>
    public class RowStyleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is MsiRowState))
            {
                return null;
            }

            switch ((MsiRowState)value)
            {
                case MsiRowState.New:
                    return Application.Current.TryFindResource(CustomStyleName.RowAddedStyle.ToString()) as Style;
                case MsiRowState.Deleted:
                case MsiRowState.ModifiedDeleted:
                case MsiRowState.ModifiedSelectedRow:
                    return Application.Current.TryFindResource(CustomStyleName.RowDeletedStyle.ToString()) as Style;
                default:
                    return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
