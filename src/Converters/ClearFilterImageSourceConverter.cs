using System;
using System.Windows.Data;
using System.IO;
using Tordadex.MsiEditor.Wpf.Controls;
using System.Linq;
using System.Windows;

namespace Tordadex.MsiEditor.Wpf.Converters
{
    /// <summary>
    /// Класс-конвертер , конвертирует ImageSource
    /// </summary>
    public class ClearFilterImageSourceConverter : IValueConverter
    {
        /// <summary>
        /// Осуществляет конвертирование 
        /// </summary>
        /// <param name="value">входное значение</param>
        /// <param name="targetType">Тип</param>
        /// <param name="parameter">параметр конвертирования</param>
        /// <param name="culture">локаль</param>
        /// <returns></returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Returns an Image for the clear-filter button; the selected-filter branch and the
            // default branch both show FILTEROFF.gif.
            var filterItemList = value as FilterItemsList;
            if (filterItemList != null && filterItemList.ItemsSource != null)
            {
                // Every item in ItemsSource must be a FilterItem, or Cast throws while
                // enumerating.
                if (filterItemList.ItemsSource.Cast<FilterItem>().Any(x => x.IsSelected))
                {
                    return new System.Windows.Controls.Image
                    {
                        Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"pack://application:,,,/MSIEditor;component/Resources/Filters/FILTEROFF.gif"))
                    };
                }
            }
            return new System.Windows.Controls.Image
                       {
                           Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"pack://application:,,,/MSIEditor;component/Resources/Filters/FILTEROFF.gif"))
                       };
        }

        /// <summary>
        /// Не реализованнный метод
        /// </summary>
        /// <param name="value">входное значение</param>
        /// <param name="targetType">Тип</param>
        /// <param name="parameter">параметр конвертирования</param>
        /// <param name="culture">локаль</param>
        /// <returns></returns>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
