using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Tordadex.MsiEditor.FileOperations
{
    /// <summary>
    /// Makes the Filename values ("short|long") of files and folders added to a package, with 8.3
    /// short names ("LONGNA~1.TXT") that no File.FileName or Directory.DefaultDir of the package
    /// and no name handed out since the last <see cref="ResetShortFileNamesCounter"/> uses.
    /// </summary>
    public static class ShortNamesHelper
    {
        private const string ForbiddenInShortNames = "\\/?|><:*\"+,;=[] ";

        private static readonly HashSet<string> HandedOut = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Forgets the short names and the file keys handed out so far (done when an add-files
        /// session ends).
        /// </summary>
        public static void ResetShortFileNamesCounter()
        {
            HandedOut.Clear();
            FileInfoContainer.ForgetKeys();
        }

        /// <summary>
        /// The Filename value for <paramref name="longName"/> in <paramref name="msi"/>: the name
        /// itself when it is already a valid 8.3 name, else a new unique short name, a '|' and the
        /// long name.
        /// </summary>
        public static string GetFileName(string longName, Msi msi)
        {
            return GetFileName(longName, new Lazy<HashSet<string>>(() => UsedShortNames(msi)));
        }

        /// <summary>
        /// The Filename value for <paramref name="longName"/>, with the package's short names
        /// (<see cref="UsedShortNames"/>) taken from <paramref name="usedShortNames"/> only when a
        /// new short name is made; a caller that makes several names while the package's File and
        /// Directory rows stay as they are reads them once.
        /// </summary>
        internal static string GetFileName(string longName, Lazy<HashSet<string>> usedShortNames)
        {
            if (IsShortName(longName))
            {
                HandedOut.Add(longName);
                return longName;
            }

            int dot = longName.LastIndexOf('.');
            string stem = Clean(dot > 0 ? longName.Substring(0, dot) : longName);
            string extension = dot > 0 ? Clean(longName.Substring(dot + 1)) : string.Empty;
            if (extension.Length > 3)
            {
                extension = extension.Substring(0, 3);
            }

            HashSet<string> used = usedShortNames.Value;
            for (int number = 1; ; number++)
            {
                string tail = "~" + number;
                string candidate = stem.Substring(0, Math.Min(stem.Length, 8 - tail.Length)) + tail
                    + (extension.Length > 0 ? "." + extension : string.Empty);
                if (!used.Contains(candidate) && HandedOut.Add(candidate))
                {
                    return candidate + "|" + longName;
                }
            }
        }

        /// <summary>
        /// The short parts of every File.FileName and of the target and source names of every
        /// Directory.DefaultDir ("target[:source]", each "short|long" or a single name).
        /// </summary>
        internal static HashSet<string> UsedShortNames(Msi msi)
        {
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var names = new List<string>();
            MsiTable files = msi.Tables["File"];
            if (files != null)
            {
                files.Load();
                names.AddRange(files.Rows.Select(row => row["FileName"].ToString()));
            }

            MsiTable directories = msi.Tables["Directory"];
            if (directories != null)
            {
                directories.Load();
                names.AddRange(directories.Rows.SelectMany(row => row["DefaultDir"].ToString().Split(':')));
            }

            foreach (string name in names)
            {
                used.Add(name.Split('|')[0]);
            }

            return used;
        }

        /// <summary>
        /// Whether <paramref name="name"/> fits 8.3 as is: 1-8 characters, an optional dot and 0-3
        /// characters, all ASCII and none of the characters short names may not hold.
        /// </summary>
        private static bool IsShortName(string name)
        {
            int dot = name.IndexOf('.');
            if (dot != name.LastIndexOf('.') || name.Any(c => c > 0x7E || c < 0x20 || ForbiddenInShortNames.IndexOf(c) >= 0))
            {
                return false;
            }

            return dot < 0 ? name.Length >= 1 && name.Length <= 8 : dot >= 1 && dot <= 8 && name.Length - dot - 1 <= 3;
        }

        /// <summary>
        /// Upper case, with spaces and dots dropped and every other character that short names
        /// may not hold (or that is not ASCII) replaced by '_'.
        /// </summary>
        private static string Clean(string part)
        {
            var result = new StringBuilder();
            foreach (char c in part.ToUpperInvariant())
            {
                if (c == ' ' || c == '.')
                {
                    continue;
                }

                result.Append(c > 0x7E || c < 0x20 || ForbiddenInShortNames.IndexOf(c) >= 0 ? '_' : c);
            }

            return result.ToString();
        }
    }
}
