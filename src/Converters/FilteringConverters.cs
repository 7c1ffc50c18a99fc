using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows;

namespace Tordadex.MsiEditor.Wpf.Converters
{
    /// <summary>
    /// Класс конвертирует Boolean значения
    /// </summary>
    public class FilteringConverters  :  IValueConverter
    {
        /// <summary>
        /// Если значение равнно True - свойство Visibilty устанавливается в значение Visible 
        /// иначе Hidden
        /// </summary>
        /// <param name="value">Входное значение</param>
        /// <param name="targetType">Тип</param>
        /// <param name="parameter">Параметр конвертирования</param>
        /// <param name="culture">Локаль</param>
        /// <returns></returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Throws if the value is null or not a bool. False gives Hidden, which keeps layout
            // space, rather than Collapsed.
            bool bool1 = (bool)value;
            if (bool1)
            {
                return Visibility.Visible;
            }
            return Visibility.Hidden;
        }

        /// <summary>
        /// ConvertBack maps Visibility back to a bool: Visible gives true, anything else false.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (Visibility)value == Visibility.Visible;
        }
    }
}
