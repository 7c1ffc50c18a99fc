using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Tordadex.MsiEditor.Lookup.ConfigurationXmlStructure;

namespace Tordadex.MsiEditor.Lookup
{
    /// <summary>
    /// The keys a foreign-key column can take: the keys of the tables it refers to, sorted. Each
    /// list is built once and refilled in place when those tables change.
    /// </summary>
    public class LookupStorage
    {
        private readonly Msi msi;
        private readonly Dictionary<string, KeyValuePair<string[], ObservableCollection<string>>> lists = new Dictionary<string, KeyValuePair<string[], ObservableCollection<string>>>();

        internal LookupStorage(Msi msi)
        {
            this.msi = msi;
        }

        /// <summary>
        /// Raised when a table's change refilled the lists.
        /// </summary>
        public event EventHandler<UpdateEventArgs> OnLookupsUpdate;

        /// <summary>
        /// Gets the keys of the table <paramref name="collectionType"/> names.
        /// </summary>
        public ObservableCollection<string> this[LookupCollectionType collectionType]
        {
            get { return this.Keys(new[] { collectionType.ToString() }); }
        }

        /// <summary>
        /// Gets the keys a column of <paramref name="tableName"/> can take, or null when the
        /// configuration names no table for it.
        /// </summary>
        public ObservableCollection<string> this[string tableName, string columnName]
        {
            get { return this.msi.LookupConfig == null ? null : this[tableName, this.msi.LookupConfig[tableName, columnName]]; }
        }

        /// <summary>
        /// Gets the keys the configured column (of <paramref name="tableName"/>) can take, or null
        /// when it refers to no table.
        /// </summary>
        public ObservableCollection<string> this[string tableName, MsiXmlColumn column]
        {
            get { return column == null || column.References == null ? null : this.Keys(column.References.Select(reference => reference.Table).ToArray()); }
        }

        /// <summary>
        /// Refills the lists that hold keys of <paramref name="tableNames"/> (a null name: all).
        /// </summary>
        internal void Update(ICollection<string> tableNames)
        {
            lock (this.lists)
            {
                foreach (KeyValuePair<string[], ObservableCollection<string>> list in this.lists.Values.Where(list => tableNames.Contains(null) || list.Key.Any(tableNames.Contains)))
                {
                    List<string> keys = this.ReadKeys(list.Key);
                    if (!keys.SequenceEqual(list.Value))
                    {
                        list.Value.Clear();
                        keys.ForEach(list.Value.Add);
                    }
                }
            }
        }

        internal void RaiseLookupsUpdate(string tableName)
        {
            EventHandler<UpdateEventArgs> handler = this.OnLookupsUpdate;
            if (handler != null)
            {
                handler(this, new UpdateEventArgs(tableName, true));
            }
        }

        private ObservableCollection<string> Keys(string[] tableNames)
        {
            lock (this.lists)
            {
                string name = string.Join("|", tableNames);
                KeyValuePair<string[], ObservableCollection<string>> list;
                if (!this.lists.TryGetValue(name, out list))
                {
                    list = new KeyValuePair<string[], ObservableCollection<string>>(tableNames, new ObservableCollection<string>(this.ReadKeys(tableNames)));
                    this.lists.Add(name, list);
                }

                return list.Value;
            }
        }

        /// <summary>
        /// The first key of each row (not deleted) of the tables, once each, sorted.
        /// </summary>
        private List<string> ReadKeys(IEnumerable<string> tableNames)
        {
            return tableNames.SelectMany(tableName => this.msi.LookupMaps.LiveRows(tableName))
                .Select(row => row.Keys[0]).Where(key => key != null && !(key is DBNull)).Select(key => key.ToString())
                .Distinct().OrderBy(key => key, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
