/*
 * Reads the Schema.xml resource embedded in this assembly into schema numbers, code pages and
 * standard table definitions. TableBase.SchemaStorage calls Read on first use and keeps the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Tordadex.MsiEditor.Schema
{
    /// <summary>
    /// The installer schema versions, code pages and standard table definitions of Schema.xml.
    /// </summary>
    public class SchemaStorage
    {
        /// <summary>
        /// Only Read creates an instance, setting the properties in its object initializer.
        /// </summary>
        private SchemaStorage()
        {
        }

        public List<short> AvailableSchemas { get; private set; }

        public IEnumerable<CodePage> CodePages { get; private set; }

        /// <summary>
        /// Gets the standard table definitions by table name.
        /// </summary>
        public IDictionary<string, TableBase> Tables { get; private set; }

        internal static SchemaStorage Read()
        {
            using (var stream = typeof(SchemaStorage).Assembly.GetManifestResourceStream("Tordadex.MsiEditor.Schema.Schema.xml"))
            {
                XElement root = XDocument.Load(stream).Root;
                // Each Table element's text holds "name:definition" words in table order, and its
                // Keys attribute names the key columns; duplicate table names make ToDictionary
                // throw.
                return new SchemaStorage
                {
                    AvailableSchemas = Numbers(root.Element("Schemas")).Select(number => (short)number).ToList(),
                    CodePages = Numbers(root.Element("CodePages")).Select(number => new CodePage(number)).ToList(),
                    Tables = root.Elements("Table").Select(table => new TableBase(
                        (string)table.Attribute("Name"),
                        Words(table.Value).Select(column => column.Split(':')).Select(parts => new KeyValuePair<string, string>(parts[0], parts[1])),
                        Words((string)table.Attribute("Keys")))).ToDictionary(table => table.Name)
                };
            }
        }

        private static string[] Words(string text)
        {
            // Splitting on spaces, tabs and line breaks, and dropping the empty entries, lets
            // lists span indented lines: "  200\n  300 " gives "200" and "300".
            return text.Split(new[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static IEnumerable<int> Numbers(XElement element)
        {
            // A word that is not an integer makes int.Parse throw, so Read fails.
            return Words(element.Value).Select(word => int.Parse(word, CultureInfo.InvariantCulture));
        }
    }
}
