using System.Collections.Generic;
using System.Linq;

namespace Tordadex.MsiEditor.Schema
{
    /// <summary>
    /// The documented definition of a standard table: its columns (name and definition, as
    /// "s72") and its key columns. <see cref="SchemaStorage"/> holds them all.
    /// </summary>
    public class TableBase
    {
        private static SchemaStorage schemaStorage;

        public TableBase(string name, IEnumerable<KeyValuePair<string, string>> columns, IEnumerable<string> keys)
        {
            this.Name = name;
            this.Columns = columns.ToList();
            this.Keys = keys.ToList();
        }

        /// <summary>
        /// Gets the schema storage, read from the core's Schema.xml on first use.
        /// </summary>
        public static SchemaStorage SchemaStorage
        {
            get { return schemaStorage ?? (schemaStorage = SchemaStorage.Read()); }
        }

        public string Name { get; private set; }

        /// <summary>
        /// Gets the columns in table order: name and definition.
        /// </summary>
        public IList<KeyValuePair<string, string>> Columns { get; private set; }

        public IList<string> Keys { get; private set; }

        /// <summary>
        /// The columns of a new table of this definition, in table order.
        /// </summary>
        public IEnumerable<MsiColumn> NewColumns()
        {
            return this.Columns.Select((column, index) => new MsiColumn(column.Key, new MsiColumnInfo(column.Value), index, this.Keys.Contains(column.Key)));
        }
    }
}
