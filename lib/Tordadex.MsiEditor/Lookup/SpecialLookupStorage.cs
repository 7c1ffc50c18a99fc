using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Tordadex.MsiEditor.Lookup.ConfigurationXmlStructure;

namespace Tordadex.MsiEditor.Lookup
{
    /// <summary>
    /// Keys with extra information, from the package's maps: the lists of
    /// <see cref="SpecialLookupType"/>, and for a configured column the list of its special
    /// lookup type or the keys of the tables it refers to with the table's name. Each list is
    /// built once and refilled in place when the lookups change.
    /// </summary>
    public class SpecialLookupStorage
    {
        private readonly Msi msi;
        private readonly Dictionary<string, KeyValuePair<Func<List<SpecialLookupCollectionItem>>, ObservableCollection<SpecialLookupCollectionItem>>> lists = new Dictionary<string, KeyValuePair<Func<List<SpecialLookupCollectionItem>>, ObservableCollection<SpecialLookupCollectionItem>>>();

        internal SpecialLookupStorage(Msi msi)
        {
            this.msi = msi;
        }

        /// <summary>
        /// Gets the list of <paramref name="lookupType"/>, or null for
        /// <see cref="SpecialLookupType.None"/>.
        /// </summary>
        public ObservableCollection<SpecialLookupCollectionItem> this[SpecialLookupType lookupType]
        {
            get { return lookupType == SpecialLookupType.None ? null : this.List(lookupType.ToString(), () => this.Read(lookupType)); }
        }

        /// <summary>
        /// Gets the list for a column of <paramref name="tableName"/> named
        /// <paramref name="columnOrLookupType"/>: its special lookup type's list, else the keys of
        /// the tables it refers to; for a name that is no configured column but a
        /// <see cref="SpecialLookupType"/>, that type's list; otherwise null.
        /// </summary>
        public ObservableCollection<SpecialLookupCollectionItem> this[string tableName, string columnOrLookupType]
        {
            get
            {
                MsiXmlColumn column = this.msi.LookupConfig == null ? null : this.msi.LookupConfig[tableName, columnOrLookupType];
                if (column != null && column.SpecialLookupType != SpecialLookupType.None)
                {
                    return this[column.SpecialLookupType];
                }

                if (column != null && column.References != null)
                {
                    string[] tables = column.References.Select(reference => reference.Table).ToArray();
                    return this.List("References:" + string.Join("|", tables), () => this.ReadKeys(tables));
                }

                SpecialLookupType lookupType;
                return column == null && Enum.TryParse(columnOrLookupType, out lookupType) ? this[lookupType] : null;
            }
        }

        /// <summary>
        /// Refills every list handed out.
        /// </summary>
        internal void Update()
        {
            lock (this.lists)
            {
                foreach (KeyValuePair<Func<List<SpecialLookupCollectionItem>>, ObservableCollection<SpecialLookupCollectionItem>> list in this.lists.Values)
                {
                    List<SpecialLookupCollectionItem> items = list.Key();
                    if (!items.Select(item => item.Text + "\n" + item.InfoField).SequenceEqual(list.Value.Select(item => item.Text + "\n" + item.InfoField)))
                    {
                        list.Value.Clear();
                        items.ForEach(list.Value.Add);
                    }
                }
            }
        }

        private ObservableCollection<SpecialLookupCollectionItem> List(string name, Func<List<SpecialLookupCollectionItem>> read)
        {
            lock (this.lists)
            {
                KeyValuePair<Func<List<SpecialLookupCollectionItem>>, ObservableCollection<SpecialLookupCollectionItem>> list;
                if (!this.lists.TryGetValue(name, out list))
                {
                    list = new KeyValuePair<Func<List<SpecialLookupCollectionItem>>, ObservableCollection<SpecialLookupCollectionItem>>(read, new ObservableCollection<SpecialLookupCollectionItem>(read()));
                    this.lists.Add(name, list);
                }

                return list.Value;
            }
        }

        private List<SpecialLookupCollectionItem> Read(SpecialLookupType lookupType)
        {
            LookupMaps.LookupMaps maps = this.msi.LookupMaps;
            switch (lookupType)
            {
                case SpecialLookupType.Directory:
                    return LookupHelper.SortCollection(maps.DirectoryMap.Values.Select(directory => new SpecialLookupCollectionItem(directory.MapItemId, directory.FullTargetPath)));
                case SpecialLookupType.Property:
                    return LookupHelper.SortCollection(maps.DirectoryMap.Values.Select(directory => new SpecialLookupCollectionItem(directory.MapItemId, directory.FullTargetPath))
                        .Concat(maps.Config.RootDirectories.Where(root => !maps.DirectoryMap.ContainsKey(root.DirecotryId)).Select(root => new SpecialLookupCollectionItem(root.DirecotryId, root.DirecotryId))));
                case SpecialLookupType.File:
                    return LookupHelper.SortCollection(maps.FileMap.Values.Select(file => new SpecialLookupCollectionItem(file.MapItemId, file.FileTargetPath)));
                case SpecialLookupType.Component:
                    return LookupHelper.SortCollection(maps.ComponentMap.Values.Select(component => new SpecialLookupCollectionItem(component.MapItemId, component.ComponentInfo)));
                default:
                    return maps.Config.ConfigItems.Select(item => new SpecialLookupCollectionItem(item.Value, item.Description)).ToList();
            }
        }

        /// <summary>
        /// The first key of each row (not deleted) of the tables with the table's name, once each.
        /// </summary>
        private List<SpecialLookupCollectionItem> ReadKeys(IEnumerable<string> tableNames)
        {
            var items = new List<SpecialLookupCollectionItem>();
            var seen = new HashSet<string>();
            foreach (string tableName in tableNames)
            {
                foreach (object key in this.msi.LookupMaps.LiveRows(tableName).Select(row => row.Keys[0]).Where(key => key != null && !(key is DBNull)))
                {
                    if (seen.Add(key.ToString()))
                    {
                        items.Add(new SpecialLookupCollectionItem(key.ToString(), tableName));
                    }
                }
            }

            return LookupHelper.SortCollection(items);
        }
    }
}
