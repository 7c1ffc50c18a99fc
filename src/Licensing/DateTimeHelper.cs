/*
 * Converts day/month/year text with slash separators into a DateTime. Null or empty input is
 * rejected with ArgumentException.
 */
using System;

namespace Tordadex.MsiEditor.Wpf.Licensing
{
    public static class DateTimeHelper
    {
        public static DateTime GetInFixedFormat(string current)
        {
            if (string.IsNullOrEmpty(current))
            {
                throw new ArgumentException("Argument shouldn't be null or empty");
            }

            // Fewer than three parts throws IndexOutOfRangeException; any parts after the third
            // are ignored.
            string[] arr = current.Split('/');

            int day = int.Parse(arr[0]);
            int month = int.Parse(arr[1]);
            int year = int.Parse(arr[2]);

            return new DateTime(year, month, day);
        }
    }
}
