using System;
using System.Globalization;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// A column definition as Windows Installer gives it ("s72", "I2", "v0", ...): the letter
    /// names the kind (s string, l localizable string, i integer, v binary stream), a lower-case
    /// letter marks a column that must have a value, and the number is the size.
    /// </summary>
    public class MsiColumnInfo
    {
        public MsiColumnInfo(string definition)
        {
            this.Definition = definition;
            char kind = char.ToLowerInvariant(definition[0]);
            int size;
            int.TryParse(definition.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out size);
            this.Size = size;
            this.IsRequired = char.IsLower(definition[0]);
            switch (kind)
            {
                case 'i':
                    this.Type = size == 2 ? typeof(short) : typeof(int);
                    break;
                case 'v':
                case 'o':
                    this.Type = typeof(MsiBinary);
                    break;
                default:
                    this.Type = typeof(string);
                    break;
            }
        }

        /// <summary>
        /// Gets the definition text.
        /// </summary>
        public string Definition { get; private set; }

        public Type Type { get; private set; }

        public int Size { get; private set; }

        public bool IsRequired { get; private set; }
    }
}
