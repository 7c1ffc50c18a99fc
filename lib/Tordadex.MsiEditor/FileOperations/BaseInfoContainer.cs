using System;
using System.Linq;
using System.Text;

namespace Tordadex.MsiEditor.FileOperations
{
    /// <summary>
    /// An item collected by the Add Files window (a file, a folder or a component): its key in the
    /// package and the text shown beside it in the window's lists.
    /// </summary>
    public class BaseInfoContainer
    {
        /// <summary>
        /// Gets or sets the key of the item's row (File, Directory or Component).
        /// </summary>
        public string KeyName { get; set; }

        /// <summary>
        /// Gets or sets the text shown beside the item in the window's lists.
        /// </summary>
        public string InformationField { get; set; }

        /// <summary>
        /// A key for a row named after <paramref name="name"/> that <paramref name="isTaken"/> does
        /// not reject: the name as an Identifier (letters, digits, '_' and '.', starting with a
        /// letter or '_'), else with "_1", "_2"... after it.
        /// </summary>
        internal static string UniqueKey(string name, Func<string, bool> isTaken)
        {
            var identifier = new StringBuilder();
            foreach (char c in name.Take(64))
            {
                identifier.Append(c < 0x80 && (char.IsLetterOrDigit(c) || c == '_' || c == '.') ? c : '_');
            }

            if (identifier.Length == 0 || !(char.IsLetter(identifier[0]) || identifier[0] == '_'))
            {
                identifier.Insert(0, '_');
            }

            string key = identifier.ToString();
            for (int number = 1; isTaken(key); number++)
            {
                key = identifier + "_" + number;
            }

            return key;
        }

        /// <summary>
        /// A key without the '*' that marks an item new to the package in the window's lists.
        /// </summary>
        internal static string Normalize(string key)
        {
            return key != null && key.StartsWith("*") ? key.Substring(1) : key;
        }
    }
}
