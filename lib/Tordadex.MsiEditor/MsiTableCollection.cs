/*
 * Holds a package's tables in a list, in the order they were added, and finds them by position, by
 * name or by standard table. Only this assembly adds, removes or clears them. The position indexer
 * throws on a bad index.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tordadex.MsiEditor.Lookup.MsiStandartTables;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// The tables of a package. The indexers answer null for a table the package does not have.
    /// </summary>
    public class MsiTableCollection : IEnumerable<MsiTable>
    {
        private readonly List<MsiTable> tables = new List<MsiTable>();

        public int Count
        {
            get { return this.tables.Count; }
        }

        public MsiTable this[int index]
        {
            get { return this.tables[index]; }
        }

        public MsiTable this[string tableName]
        {
            // A null name gives null without a search. Names are compared with ordinal ==, so
            // "file" does not find "File", and the first match wins if two tables share a name.
            get { return tableName == null ? null : this.tables.FirstOrDefault(table => table.TableName == tableName); }
        }

        public MsiTable this[MsiStandardTables table]
        {
            get { return this[table.GetTableName()]; }
        }

        public int IndexOf(MsiTable table)
        {
            return this.tables.IndexOf(table);
        }

        public IEnumerator<MsiTable> GetEnumerator()
        {
            return this.tables.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        internal void Add(MsiTable table)
        {
            this.tables.Add(table);
        }

        internal void Remove(MsiTable table)
        {
            this.tables.Remove(table);
        }

        internal void Clear()
        {
            this.tables.Clear();
        }
    }
}
