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
        /// ConvertBack also maps a bool to Visibility, the same as Convert, rather than the
        /// reverse.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool bool1 = (bool)value;
            if (bool1)
            {
                return Visibility.Visible;
            }
            return Visibility.Hidden;
        }
    }
}
