using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// The type checks of cell values that the editors run.
    /// </summary>
    public static class ValidationHelper
    {
        /// <summary>
        /// Whether the text is no whole number (it holds characters other than a sign and digits).
        /// </summary>
        public static bool CheckIntForChars(string value)
        {
            return !Regex.IsMatch(value ?? string.Empty, @"^\s*[+-]?\d+\s*$");
        }

        /// <summary>
        /// Whether the text is a number that fits <paramref name="numericType"/> (short, int or long).
        /// </summary>
        public static bool CheckNumForType(string value, Type numericType)
        {
            long number;
            if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
                return false;
            }

            if (numericType == typeof(short))
            {
                return number >= short.MinValue && number <= short.MaxValue;
            }

            if (numericType == typeof(int))
            {
                return number >= int.MinValue && number <= int.MaxValue;
            }

            return numericType == typeof(long);
        }

        /// <summary>
        /// Whether a value fits a column of type <paramref name="columnType"/> and size
        /// <paramref name="size"/> (0: no limit); the message tells why not.
        /// </summary>
        public static bool CheckColumnTypes(object value, Type columnType, out string errorMessage, int size)
        {
            errorMessage = string.Empty;
            string text = value == null || value is DBNull ? string.Empty : value.ToString();
            if (columnType == typeof(short) || columnType == typeof(int))
            {
                if (text.Length > 0 && CheckIntForChars(text))
                {
                    errorMessage = "The value is not a number.";
                }
                else if (text.Length > 0 && !CheckNumForType(text, columnType))
                {
                    errorMessage = string.Format("The value is out of the range of {0}.", columnType == typeof(short) ? "a short integer" : "an integer");
                }
            }
            else if (columnType == typeof(MsiBinary) && text.Length > 0 && !(value is MsiBinary))
            {
                errorMessage = "The column holds binary data: load it from a file.";
            }
            else if (columnType == typeof(string) && size > 0 && text.Length > size)
            {
                errorMessage = string.Format("The value is longer than {0} characters.", size);
            }

            return errorMessage.Length == 0;
        }
    }
}
