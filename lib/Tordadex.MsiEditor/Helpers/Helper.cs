using System;
using System.Linq;
using Tordadex.MsiEditor.Lookup;

namespace Tordadex.MsiEditor.Helpers
{
    /// <summary>
    /// Helpers for values of the package and its standard tables.
    /// </summary>
    public static class Helper
    {
        private const string InvalidShortNameCharacters = " +,;=[]\"*/:<>?\\|";

        /// <summary>
        /// A file or folder name as DefaultDir and FileName hold it: the name itself when it is a
        /// valid short (8.3) name, otherwise "SHORTN~1.EXT|long name".
        /// </summary>
        public static string GetComplexFileName(string longName)
        {
            int dot = longName.LastIndexOf('.');
            string name = dot < 0 ? longName : longName.Substring(0, dot);
            string extension = dot < 0 ? string.Empty : longName.Substring(dot + 1);
            if (name.Length > 0 && name.Length <= 8 && extension.Length <= 3 && (name + extension).All(IsShortNameCharacter))
            {
                return longName;
            }

            string shortName = new string(name.Where(IsShortNameCharacter).Select(char.ToUpperInvariant).Take(6).ToArray()) + "~1";
            string shortExtension = new string(extension.Where(IsShortNameCharacter).Select(char.ToUpperInvariant).Take(3).ToArray());
            return (shortExtension.Length == 0 ? shortName : shortName + "." + shortExtension) + "|" + longName;
        }

        private static bool IsShortNameCharacter(char character)
        {
            return character > ' ' && character != '.' && InvalidShortNameCharacters.IndexOf(character) < 0;
        }

        /// <summary>
        /// The text the Registry table's Value column holds for a value entered as
        /// <paramref name="value"/> of kind <paramref name="type"/>: "#" before a DWORD, "#%"
        /// before an expandable string, "#x" before hex bytes (spaces and commas left out), the
        /// lines of a multi-string joined with "[~]" (one string or none is enclosed in "[~]", so
        /// that it stays a multi-string that replaces the present one), and a string as it is, with
        /// a leading "#" doubled so that it is not read as a number.
        /// </summary>
        public static string GetMsiValueFromString(string value, RegistryType type)
        {
            value = value ?? string.Empty;
            switch (type)
            {
                case RegistryType.integer:
                    return "#" + value.Trim();
                case RegistryType.expandable:
                    return "#%" + value;
                case RegistryType.binary:
                    return "#x" + string.Concat(value.Where(c => c != ',' && !char.IsWhiteSpace(c)));
                case RegistryType.multilineString:
                    string[] lines = value.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    return lines.Length > 1 ? string.Join("[~]", lines) : "[~]" + string.Concat(lines) + (lines.Length == 1 ? "[~]" : string.Empty);
                default:
                    return value.StartsWith("#", StringComparison.Ordinal) ? "#" + value : value;
            }
        }
    }
}
