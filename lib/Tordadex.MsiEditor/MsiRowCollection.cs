using System.Collections;
using System.Collections.Generic;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// The rows of a table in their order, with a dictionary from the key text
    /// (<see cref="MsiRow.GetDictionaryKey()"/>) to the row.
    /// </summary>
    public class MsiRowCollection : IEnumerable<MsiRow>
    {
        private readonly List<MsiRow> rows = new List<MsiRow>();

        public MsiRowCollection()
        {
            this.DictionaryOfRows = new Dictionary<string, MsiRow>();
        }

        public int Count
        {
            get { return this.rows.Count; }
        }

        public Dictionary<string, MsiRow> DictionaryOfRows { get; private set; }

        public MsiRow this[int index]
        {
            get { return this.rows[index]; }
        }

        /// <summary>
        /// Gets the row whose key text is <paramref name="key"/>, or null.
        /// </summary>
        public MsiRow GetByKeys(string key)
        {
            MsiRow row;
            return key != null && this.DictionaryOfRows.TryGetValue(key, out row) ? row : null;
        }

        public int IndexOf(MsiRow row)
        {
            return this.rows.IndexOf(row);
        }

        public IEnumerator<MsiRow> GetEnumerator()
        {
            return this.rows.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        internal void Add(MsiRow row)
        {
            this.rows.Add(row);
            this.DictionaryOfRows[row.GetDictionaryKey()] = row;
        }
    }
}
