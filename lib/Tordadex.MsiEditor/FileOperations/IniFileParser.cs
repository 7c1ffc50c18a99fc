using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Tordadex.MsiEditor.FileOperations
{
    /// <summary>
    /// Checks the syntax of an .ini file and reads its entries. Blank lines and comments (';' or
    /// '#' first) are skipped; every other line is a "[section]" or a "key=value" under a section.
    /// </summary>
    public static class IniFileParser
    {
        /// <summary>
        /// The outcome of <see cref="ValidateAndFill"/>: success or the first fault found.
        /// </summary>
        public enum ParseResult
        {
            Success,

            /// <summary>
            /// A key=value line comes before the first section.
            /// </summary>
            KeyOutsideSection,

            /// <summary>
            /// A line is neither a section, a key=value pair nor a comment, or its section name
            /// or key is empty.
            /// </summary>
            InvalidLine
        }

        /// <summary>
        /// Reads the file at <paramref name="path"/> in <paramref name="encoding"/> and checks every
        /// line, adding each key=value with its section to <paramref name="entries"/> when given.
        /// Stops at the first faulty line.
        /// </summary>
        public static ParseResult ValidateAndFill(string path, Encoding encoding, ICollection<IniFileEntry> entries = null)
        {
            string section = null;
            foreach (string rawLine in File.ReadAllLines(path, encoding))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                {
                    continue;
                }

                if (line[0] == '[')
                {
                    if (line[line.Length - 1] != ']' || line.Substring(1, line.Length - 2).Trim().Length == 0)
                    {
                        return ParseResult.InvalidLine;
                    }

                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int equals = line.IndexOf('=');
                if (equals <= 0 || line.Substring(0, equals).Trim().Length == 0)
                {
                    return ParseResult.InvalidLine;
                }

                if (section == null)
                {
                    return ParseResult.KeyOutsideSection;
                }

                if (entries != null)
                {
                    entries.Add(new IniFileEntry(section, line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim()));
                }
            }

            return ParseResult.Success;
        }
    }
}
