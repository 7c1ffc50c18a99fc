/*
 * Shortens a backslash-separated path for display. It keeps the first segment and the last two
 * segments with an ellipsis between them, and turns null or empty input into an empty string.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace Tordadex.MsiEditor.Wpf.Converters
{
    public class FilePathConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
            {
                var str = value.ToString();
                if (!String.IsNullOrEmpty(str))
                {
                    return TrimFilePath(str, 2);
                }
            }
            return String.Empty;
        }

        public string TrimFilePath(string filePath, int nodes)
        {
            var tmpArray = filePath.Split('\\');
            String trimFileInfo = "";
            // Paths with at most nodes + 2 segments are returned unchanged. With nodes = 2,
            // "C:\a\b\c\d.txt" splits into 5 segments, so the loop builds "c\d.txt" from i = 4
            // down to 3, and the result is "C:\...\c\d.txt".
            if (tmpArray.Length > nodes + 2)
            {
                for (var i = tmpArray.Length-1; i > (tmpArray.Length - (1 + nodes)); i--)
                {
                    if (i == tmpArray.Length-1)
                        trimFileInfo += tmpArray[i];
                    else
                        trimFileInfo = string.Format("{0}\\{1}", tmpArray[i], trimFileInfo);
                }
                // A UNC path splits into two leading empty segments, so the server name in the
                // third segment is kept and only the file name follows the ellipsis. For example,
                // "\\srv\share\dir\f.txt" becomes "\\srv\...\f.txt".
                if (tmpArray[0] == string.Empty && tmpArray[1] == string.Empty)
                    trimFileInfo = string.Format(@"\\{0}\...\{1}", tmpArray[2],tmpArray.Last());
                else
                    trimFileInfo = string.Format(@"{0}\...\{1}", tmpArray.First(), trimFileInfo);
            }
            else
            {
                trimFileInfo = filePath;
            }
            return trimFileInfo;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
