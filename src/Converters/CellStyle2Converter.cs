/*
 * Multi-binding converter that picks a Border style for a cell from an error value and a flag.
 * When the first value is set and non-null, it returns the error border style with the error
 * background and that value as tooltip. If the second value is false, it returns the animated
 * error style with that background and no tooltip instead. Otherwise, three bound values give a
 * plain white border style and any other count gives null.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Tordadex.MsiEditor.Validation;
using System.Windows.Media.Animation;
using System.Windows.Media;
using Tordadex.MsiEditor.Wpf.Helpers;

namespace Tordadex.MsiEditor.Wpf.Converters
{
    public class CellStyle2Converter : IMultiValueConverter
    {
        public object Convert(object[] value, Type targetType, object parameter, CultureInfo culture)
        {
            Style btest = null;
            if (value[0] != null && value[0] != DependencyProperty.UnsetValue)
            {
                // Setters go onto the style returned by Helper.CopyWpfStyle, not onto the
                // application resource itself.
                Style bstyle = Helper.CopyWpfStyle((Style)Application.Current.Resources["CellBorderErrorStyle"]);
                bstyle.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(((SolidColorBrush)Application.Current.Resources["CellBackgroundErrorStyle"]).Color)));
                bstyle.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, (value[0])));
                // value[1] must be a bool here. The animated style replaces the tooltip style
                // built above.
                if (!(bool)value[1])
                {
                    bstyle = Helper.CopyWpfStyle((Style)Application.Current.Resources["CellBorderErrorStyleAnimation"]);
                    bstyle.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(((SolidColorBrush)Application.Current.Resources["CellBackgroundErrorStyle"]).Color)));
                }
                btest = bstyle;
                return btest;
            }
            else
            {
                if (value.Length == 3)
                {
                    btest = new Style(typeof(Border))
                    {
                        Setters = { new Setter(Border.BackgroundProperty, new SolidColorBrush(Colors.White)) }
                    };
                }
            }
            return btest;
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new Exception();
        }
    }
}
