using System.Collections.Generic;
using System.Linq;
using Tordadex.MsiEditor.UndoRedo;

namespace Tordadex.MsiEditor.Lookup.LookupMaps
{
    /// <summary>
    /// A component under a feature of the feature tree; its children are the tables whose rows
    /// belong to it. Renaming changes the key, every row that refers to it and the formatted
    /// texts that name it ("[$key]").
    /// </summary>
    public class ComponentTreeItem : TreeItemBase
    {
        internal ComponentTreeItem(LookupMaps lookupMaps, string name, TreeItemBase parent)
            : base(lookupMaps, name, TreeItemType.Component, parent)
        {
        }

        /// <summary>
        /// Gets whether the children changed in place at the last update of the lookups.
        /// </summary>
        public bool NeedToUpdateCurrentComponentTreeItem { get; internal set; }

        public override void DeleteLinkedMapItems()
        {
            MsiTable table = this.LookupMaps.Msi.Tables["Component"];
            List<BaseUndoRedo> operations = LinkedRowsOperations.DeleteRows(this.LookupMaps, new[] { table.Rows.GetByKeys(this.Name) }.Where(row => row != null));
            LinkedRowsOperations.Run(this.LookupMaps, operations, string.Format("Delete component '{0}'. Suboperations:", this.Name), "Component", null, TreeItemType.Component);
        }

        protected override void Rename(string newName)
        {
            List<BaseUndoRedo> operations = LinkedRowsOperations.RenameKey(this.LookupMaps, "Component", this.Name, newName, "$");
            LinkedRowsOperations.Run(this.LookupMaps, operations, string.Format("Rename component '{0}' to '{1}'. Suboperations:", this.Name, newName), "Component", this.PathWithName(newName), TreeItemType.Component);
        }
    }
}
