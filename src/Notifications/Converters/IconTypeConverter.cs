/*
 * A one-way WPF value converter that maps an IconType to the matching error, notification or
 * warning bitmap from the application's resources. Any other value gives null, and ConvertBack
 * throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace Tordadex.MsiEditor.Wpf.Notifications.Converters
{
    public class IconTypeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null, or a value that is not an IconType, throws on this cast.
            IconType val = (IconType)value;
            switch (val)
            {
                case IconType.Error:
                    // The relative pack URI resolves against the MSIEditor assembly's resources. A
                    // new BitmapImage is created on each call.
                    return new BitmapImage(new Uri("/MSIEditor;component/Resources/Images/ErrorIcon.png", UriKind.Relative));
                case IconType.Notification:
                    return new BitmapImage(new Uri("/MSIEditor;component/Resources/Images/InfoIcon.png", UriKind.Relative));
                case IconType.Warning:
                    return new BitmapImage(new Uri("/MSIEditor;component/Resources/Images/WarningIcon.png", UriKind.Relative));
                default:
                    return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
