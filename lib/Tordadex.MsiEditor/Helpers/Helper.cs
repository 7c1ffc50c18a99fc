using System;
using System.Linq;
using Tordadex.MsiEditor.Lookup;

namespace Tordadex.MsiEditor.Helpers
{
    /// <summary>
    /// Helpers for values of the package.
    /// </summary>
    public static class Helper
    {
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
