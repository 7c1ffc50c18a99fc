using System;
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
            this.Insert(this.rows.Count, row);
        }

        internal void Insert(int index, MsiRow row)
        {
            this.rows.Insert(Math.Min(Math.Max(index, 0), this.rows.Count), row);
            row.IsAttached = true;
            this.DictionaryOfRows[row.GetDictionaryKey()] = row;
        }

        internal void Remove(MsiRow row)
        {
            this.rows.Remove(row);
            row.IsAttached = false;
            string key = row.GetDictionaryKey();
            MsiRow keyed;
            if (this.DictionaryOfRows.TryGetValue(key, out keyed) && keyed == row)
            {
                this.DictionaryOfRows.Remove(key);
            }
        }

        /// <summary>
        /// Files the row under its key again after a key cell changed.
        /// </summary>
        internal void ChangeKey(MsiRow row, string oldKey)
        {
            MsiRow keyed;
            if (this.DictionaryOfRows.TryGetValue(oldKey, out keyed) && keyed == row)
            {
                this.DictionaryOfRows.Remove(oldKey);
            }

            if (this.rows.Contains(row))
            {
                this.DictionaryOfRows[row.GetDictionaryKey()] = row;
            }
        }
    }
}
