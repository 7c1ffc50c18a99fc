using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Tordadex.MsiEditor.Registry
{
    /// <summary>
    /// A .reg file read into its values: "REGEDIT4" (ANSI) and "Windows Registry Editor Version
    /// 5.00" (UTF-16 or ANSI) files, with keys, default values (@), strings, dword:, hex: and
    /// hex(n): data, and lines continued with a trailing backslash. A line that cannot be read
    /// sets <see cref="IsParsingError"/> and is left out; the other lines still give their
    /// values. Deleted keys ([-key]) and values ("name"=-) are skipped: an import only adds.
    /// </summary>
    public class RegFileObject
    {
        private const string Regedit4Header = "REGEDIT4";
        private const string Version5Header = "Windows Registry Editor Version 5.00";

        private static readonly Dictionary<string, int> Roots = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "HKEY_CLASSES_ROOT", 0 },
            { "HKEY_CURRENT_USER", 1 },
            { "HKEY_LOCAL_MACHINE", 2 },
            { "HKEY_USERS", 3 },
        };

        /// <summary>
        /// Whether hex(2), hex(7) and hex(1) data is UTF-16 text (version 5 files) or ANSI text
        /// (REGEDIT4 files).
        /// </summary>
        private bool isUnicode;

        /// <summary>
        /// Initializes a new instance of the RegFileObject class and reads the file at
        /// <paramref name="path"/>.
        /// </summary>
        public RegFileObject(string path)
        {
            this.RegValues = new Dictionary<string, Dictionary<string, RegValueObject>>(StringComparer.OrdinalIgnoreCase);
            string text;
            using (var reader = new StreamReader(path, Encoding.Default, true))
            {
                text = reader.ReadToEnd();
            }

            this.Parse(text);
        }

        /// <summary>
        /// Gets the values by key (the key as the file writes it, root included), then by value
        /// name ("" for the default value).
        /// </summary>
        public Dictionary<string, Dictionary<string, RegValueObject>> RegValues { get; private set; }

        /// <summary>
        /// Gets whether a line of the file could not be read (or the file has no .reg header).
        /// </summary>
        public bool IsParsingError { get; private set; }

        private void Parse(string text)
        {
            List<string> lines = JoinContinuedLines(text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None));
            string header = lines.Select(line => line.Trim()).FirstOrDefault(line => line.Length > 0);
            if (header != Regedit4Header && header != Version5Header)
            {
                this.IsParsingError = true;
                return;
            }

            this.isUnicode = header == Version5Header;
            Dictionary<string, RegValueObject> values = null;
            string parentKey = null, parentKeyWithoutRoot = null;
            int rootIndex = 0;
            bool inDeletedKey = false;
            foreach (string line in lines.Select(line => line.Trim()).SkipWhile(line => line != header).Skip(1))
            {
                if (line.Length == 0 || line[0] == ';')
                {
                    continue;
                }

                if (line[0] == '[')
                {
                    values = null;
                    inDeletedKey = line.StartsWith("[-", StringComparison.Ordinal);
                    if (inDeletedKey)
                    {
                        continue;
                    }

                    string key = line.EndsWith("]", StringComparison.Ordinal) ? line.Substring(1, line.Length - 2) : null;
                    string[] parts = key == null ? null : key.Split(new[] { '\\' }, 2);
                    if (key == null || !Roots.TryGetValue(parts[0], out rootIndex))
                    {
                        this.IsParsingError = true;
                        continue;
                    }

                    parentKey = key;
                    parentKeyWithoutRoot = parts.Length > 1 ? parts[1] : string.Empty;
                    if (!this.RegValues.TryGetValue(key, out values))
                    {
                        values = new Dictionary<string, RegValueObject>(StringComparer.OrdinalIgnoreCase);
                        this.RegValues.Add(key, values);
                    }

                    continue;
                }

                if (inDeletedKey)
                {
                    continue;
                }

                string name, type, value;
                if (values == null || !this.ParseValue(line, out name, out type, out value))
                {
                    this.IsParsingError = true;
                }
                else if (type != null)
                {
                    values[name] = new RegValueObject(parentKey, parentKeyWithoutRoot, rootIndex, type, value);
                }
            }
        }

        /// <summary>
        /// A line ending with a backslash goes on with the next line.
        /// </summary>
        private static List<string> JoinContinuedLines(string[] lines)
        {
            var result = new List<string>();
            var current = new StringBuilder();
            foreach (string line in lines)
            {
                string part = current.Length > 0 ? line.TrimStart() : line;
                if (part.TrimEnd().EndsWith("\\", StringComparison.Ordinal))
                {
                    current.Append(part.TrimEnd(), 0, part.TrimEnd().Length - 1);
                    continue;
                }

                result.Add(current.Append(part).ToString());
                current.Clear();
            }

            if (current.Length > 0)
            {
                result.Add(current.ToString());
            }

            return result;
        }

        /// <summary>
        /// Reads a value line: @ or "name", "=", then the data. A deleted value gives true with a
        /// null type.
        /// </summary>
        private bool ParseValue(string line, out string name, out string type, out string value)
        {
            type = value = null;
            int position = 1;
            name = line[0] == '@' ? string.Empty : line[0] == '"' ? ReadQuoted(line, ref position) : null;
            if (name == null)
            {
                return false;
            }

            string rest = line.Substring(position).TrimStart();
            if (!rest.StartsWith("=", StringComparison.Ordinal))
            {
                return false;
            }

            string data = rest.Substring(1).Trim();
            if (data == "-")
            {
                return true;
            }

            if (data.StartsWith("\"", StringComparison.Ordinal))
            {
                position = 1;
                value = ReadQuoted(data, ref position);
                type = "REG_SZ";
                return value != null && position == data.Length;
            }

            if (data.StartsWith("dword:", StringComparison.OrdinalIgnoreCase))
            {
                uint? number = ParseDword(data.Substring(6));
                type = "REG_DWORD";
                value = number.HasValue ? ((int)number.Value).ToString(CultureInfo.InvariantCulture) : null;
                return number.HasValue;
            }

            int colon = data.IndexOf(':');
            byte[] bytes = colon < 0 ? null : ParseBytes(data.Substring(colon + 1));
            int kind = data.StartsWith("hex:", StringComparison.OrdinalIgnoreCase) ? 3 : ParseHexKind(colon < 0 ? string.Empty : data.Substring(0, colon));
            if (bytes == null || kind < 0)
            {
                return false;
            }

            switch (kind)
            {
                case 1:
                case 2:
                    type = kind == 1 ? "REG_SZ" : "REG_EXPAND_SZ";
                    value = this.Decode(bytes).TrimEnd('\0');
                    return true;
                case 4:
                    type = "REG_DWORD";
                    value = bytes.Length == 4 ? BitConverter.ToInt32(bytes, 0).ToString(CultureInfo.InvariantCulture) : null;
                    return value != null;
                case 7:
                    type = "REG_MULTI_SZ";
                    value = string.Concat(this.Decode(bytes).Split('\0').TakeWhile(part => part.Length > 0).Select(part => part + Environment.NewLine));
                    return true;
                default:
                    // hex(b) stays a QWORD; every other kind is kept as its bytes, the only form
                    // the Registry table can hold them in.
                    type = kind == 0xb ? "REG_QWORD" : "REG_BINARY";
                    value = string.Join(",", bytes.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
                    return true;
            }
        }

        /// <summary>
        /// Reads a quoted string from the opening quote at <paramref name="position"/>, undoing
        /// the backslash escapes; <paramref name="position"/> ends after the closing quote. Null
        /// when the string does not end.
        /// </summary>
        private static string ReadQuoted(string text, ref int position)
        {
            var result = new StringBuilder();
            for (int index = position; index < text.Length; index++)
            {
                if (text[index] == '\\' && index + 1 < text.Length)
                {
                    result.Append(text[++index]);
                }
                else if (text[index] == '"')
                {
                    position = index + 1;
                    return result.ToString();
                }
                else
                {
                    result.Append(text[index]);
                }
            }

            return null;
        }

        private static uint? ParseDword(string digits)
        {
            uint number;
            return digits.Length > 0 && digits.Length <= 8 && uint.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out number) ? number : (uint?)null;
        }

        /// <summary>
        /// The n of "hex(n)", or -1.
        /// </summary>
        private static int ParseHexKind(string prefix)
        {
            int kind;
            return prefix.StartsWith("hex(", StringComparison.OrdinalIgnoreCase) && prefix.EndsWith(")", StringComparison.Ordinal)
                && int.TryParse(prefix.Substring(4, prefix.Length - 5), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out kind) ? kind : -1;
        }

        /// <summary>
        /// The bytes of comma-separated hex pairs, or null.
        /// </summary>
        private static byte[] ParseBytes(string text)
        {
            text = string.Concat(text.Where(c => !char.IsWhiteSpace(c)));
            if (text.Length == 0)
            {
                return new byte[0];
            }

            var bytes = new List<byte>();
            foreach (string part in text.Split(','))
            {
                byte number;
                if (part.Length == 0 || part.Length > 2 || !byte.TryParse(part, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out number))
                {
                    return null;
                }

                bytes.Add(number);
            }

            return bytes.ToArray();
        }

        private string Decode(byte[] bytes)
        {
            return (this.isUnicode ? Encoding.Unicode : Encoding.Default).GetString(bytes);
        }
    }
}
