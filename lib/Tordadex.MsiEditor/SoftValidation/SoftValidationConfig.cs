using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Tordadex.Common.Logging;

namespace Tordadex.MsiEditor.SoftValidation
{
    /// <summary>
    /// The soft validation (SoftValidationConfig.xml): which columns are checked as what, and the
    /// checks, which give a warning rather than refuse the value.
    /// </summary>
    public class SoftValidationConfig
    {
        private static readonly Regex IdentifierPattern = new Regex(@"^[A-Za-z_][A-Za-z0-9_.]*$");
        private static readonly Regex ReferencePattern = new Regex(@"\[([A-Za-z_][A-Za-z0-9_.]*)\]");
        private static readonly char[] InvalidNameCharacters = { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };

        private readonly Dictionary<string, ValidationColumnType> columns = new Dictionary<string, ValidationColumnType>(StringComparer.Ordinal);

        /// <summary>
        /// Reads the configuration at <paramref name="path"/>; <see cref="IsLoaded"/> tells whether
        /// it could be read.
        /// </summary>
        public SoftValidationConfig(string path)
        {
            try
            {
                foreach (XElement column in XDocument.Load(path).Root.Elements("Column"))
                {
                    this.columns[(string)column.Attribute("Table") + "." + (string)column.Attribute("Name")] =
                        (ValidationColumnType)Enum.Parse(typeof(ValidationColumnType), (string)column.Attribute("Type"));
                }

                this.IsLoaded = true;
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, "Unable to read the soft validation configuration '{0}'", path);
            }
        }

        public bool IsLoaded { get; private set; }

        /// <summary>
        /// What a column is checked as: its own entry, else the entry for its name in any table
        /// ("*"), else nothing.
        /// </summary>
        public ValidationColumnType GetColumnType(string tableName, string columnName)
        {
            ValidationColumnType type;
            return this.columns.TryGetValue(tableName + "." + columnName, out type) || this.columns.TryGetValue("*." + columnName, out type) ? type : ValidationColumnType.None;
        }

        /// <summary>
        /// Checks a value of <paramref name="column"/> as <paramref name="columnType"/>; false with
        /// the finding in <paramref name="details"/> when the check finds a problem.
        /// </summary>
        public bool Validate(MsiTable table, MsiColumn column, string value, ValidationColumnType columnType, out string details, Msi msi)
        {
            details = null;
            if (string.IsNullOrEmpty(value))
            {
                return true;
            }

            switch (columnType)
            {
                case ValidationColumnType.Identifier:
                case ValidationColumnType.Property:
                    return this.ValidateIdentifier(value, out details);
                case ValidationColumnType.DefaultDir:
                    return this.ValidateDefaultDirValue(value, out details);
                case ValidationColumnType.Directory_:
                    if (!IsKnown(msi, "Directory", value))
                    {
                        details = string.Format("The directory '{0}' is not in the Directory table.", value);
                    }

                    break;
                case ValidationColumnType.Command:
                    string unknown = ReferencePattern.Matches(value).Cast<Match>().Select(match => match.Groups[1].Value)
                        .FirstOrDefault(name => !IsKnown(msi, "Property", name) && !IsKnown(msi, "Directory", name));
                    if (unknown != null)
                    {
                        details = string.Format("'[{0}]' names no property or directory of the package.", unknown);
                    }

                    break;
            }

            return details == null;
        }

        /// <summary>
        /// Checks that a value is an identifier.
        /// </summary>
        public bool ValidateIdentifier(string value, out string errorText)
        {
            errorText = string.IsNullOrEmpty(value) || IdentifierPattern.IsMatch(value)
                ? string.Empty
                : "An identifier begins with a letter or an underscore and holds only letters, digits, underscores and periods.";
            return errorText.Length == 0;
        }

        /// <summary>
        /// Checks a DefaultDir value: a target name and an optional source name after ':', each
        /// "short|long" or one name, the short name in 8.3 form.
        /// </summary>
        public bool ValidateDefaultDirValue(string value, out string errorText)
        {
            errorText = string.Empty;
            foreach (string part in (value ?? string.Empty).Split(':'))
            {
                string[] names = part.Split('|');
                if (part.Length == 0 || names.Length > 2 || names.Any(name => name.Length == 0 || name.IndexOfAny(InvalidNameCharacters) >= 0))
                {
                    errorText = "A DefaultDir value is \"[short|]long\", optionally followed by \":[short|]long\" for the source, with no \\ / : * ? \" < > | in the names.";
                    break;
                }

                if (names.Length == 2 && !IsShortName(names[0]))
                {
                    errorText = string.Format("'{0}' is no short (8.3) name.", names[0]);
                    break;
                }
            }

            return errorText.Length == 0;
        }

        private static bool IsShortName(string name)
        {
            string[] parts = name.Split('.');
            return name == "." || (parts.Length <= 2 && parts[0].Length >= 1 && parts[0].Length <= 8 && (parts.Length == 1 || parts[1].Length <= 3) && name.IndexOf(' ') < 0);
        }

        private static bool IsKnown(Msi msi, string tableName, string key)
        {
            MsiTable table = msi == null ? null : msi.Tables[tableName];
            return table != null && table.Rows.GetByKeys(key) != null;
        }
    }
}
