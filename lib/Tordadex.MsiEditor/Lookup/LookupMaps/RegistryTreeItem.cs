using System;
using System.Collections.Generic;
using System.Linq;
using Tordadex.MsiEditor.UndoRedo;

namespace Tordadex.MsiEditor.Lookup.LookupMaps
{
    /// <summary>
    /// A root or key of the registry tree, with the registry values written in the key itself.
    /// Renaming changes the key name in the Key column of every value in the key and its subkeys.
    /// </summary>
    public class RegistryTreeItem : TreeItemBase
    {
        private readonly List<RegistryMapItem> mapItems = new List<RegistryMapItem>();

        internal RegistryTreeItem(LookupMaps lookupMaps, string name, TreeItemBase parent, RegistryHive registryHive)
            : base(lookupMaps, name, TreeItemType.Registry, parent)
        {
            this.RegistryHive = registryHive;
        }

        public RegistryHive RegistryHive { get; private set; }

        /// <summary>
        /// Gets the registry values written in this key.
        /// </summary>
        public IEnumerable<RegistryMapItem> MapItemList
        {
            get { return this.mapItems; }
        }

        /// <summary>
        /// Gets the key path without the root, "" for a root.
        /// </summary>
        internal string KeyPath
        {
            get { return this.Parent == null ? string.Empty : this.FullPathInTree.Substring(this.FullPathInTree.IndexOf('\\') + 1); }
        }

        /// <summary>
        /// The registry values in this key and its subkeys.
        /// </summary>
        public IEnumerable<RegistryMapItem> FindMapItemsInSubKeys()
        {
            return Walk(new[] { this }).Cast<RegistryTreeItem>().SelectMany(item => item.mapItems).ToList();
        }

        public override void DeleteLinkedMapItems()
        {
            List<BaseUndoRedo> operations = LinkedRowsOperations.DeleteRows(this.LookupMaps, this.FindMapItemsInSubKeys().Select(item => item.CurrentMsiRow));
            LinkedRowsOperations.Run(this.LookupMaps, operations, string.Format("Delete registry key '{0}'. Suboperations:", this.FullPathInTree), "Registry", null, TreeItemType.Registry);
        }

        /// <summary>
        /// The key names of a Key value.
        /// </summary>
        internal static string[] SplitKey(string key)
        {
            return (key ?? string.Empty).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
        }

        internal void AddMapItem(RegistryMapItem item)
        {
            this.mapItems.Add(item);
        }

        /// <summary>
        /// Takes the subkeys and values out, for the tree to be built again.
        /// </summary>
        internal void Clear()
        {
            this.Children = new List<TreeItemBase>();
            this.mapItems.Clear();
        }

        /// <summary>
        /// Renames the key; a root cannot be renamed.
        /// </summary>
        protected override void Rename(string newName)
        {
            if (this.Parent == null)
            {
                throw new NotSupportedException("A registry root cannot be renamed.");
            }

            string parentKey = ((RegistryTreeItem)this.Parent).KeyPath;
            string newKey = parentKey.Length == 0 ? newName : parentKey + "\\" + newName;
            var operations = new List<BaseUndoRedo>();
            foreach (MsiRow row in this.FindMapItemsInSubKeys().Select(item => item.CurrentMsiRow))
            {
                MsiColumn column = row.Table.Columns["Key"];
                string key = (string)row[column.IndexOf];
                string[] subKeys = SplitKey(key).Skip(this.Depth).ToArray();
                operations.Add(new EditCellOperation(row, column, key, subKeys.Length == 0 ? newKey : newKey + "\\" + string.Join("\\", subKeys)));
            }

            LinkedRowsOperations.Run(this.LookupMaps, operations, string.Format("Rename registry key '{0}' to '{1}'. Suboperations:", this.FullPathInTree, newName), "Registry", this.PathWithName(newName), TreeItemType.Registry);
        }
    }
}
