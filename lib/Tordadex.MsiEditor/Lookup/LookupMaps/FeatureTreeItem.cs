using System.Collections.Generic;
using System.Linq;
using Tordadex.MsiEditor.UndoRedo;

namespace Tordadex.MsiEditor.Lookup.LookupMaps
{
    /// <summary>
    /// A feature of the feature tree; its children are its sub-features, then its components.
    /// Renaming changes the key and every row that refers to it.
    /// </summary>
    public class FeatureTreeItem : TreeItemBase
    {
        internal FeatureTreeItem(LookupMaps lookupMaps, string name, TreeItemBase parent)
            : base(lookupMaps, name, TreeItemType.Feature, parent)
        {
        }

        public override void DeleteLinkedMapItems()
        {
            MsiTable table = this.LookupMaps.Msi.Tables["Feature"];
            List<BaseUndoRedo> operations = LinkedRowsOperations.DeleteRows(this.LookupMaps, new[] { table.Rows.GetByKeys(this.Name) }.Where(row => row != null));
            LinkedRowsOperations.Run(this.LookupMaps, operations, string.Format("Delete feature '{0}'. Suboperations:", this.Name), "Feature", null, TreeItemType.Feature);
        }

        protected override void Rename(string newName)
        {
            List<BaseUndoRedo> operations = LinkedRowsOperations.RenameKey(this.LookupMaps, "Feature", this.Name, newName, null);
            LinkedRowsOperations.Run(this.LookupMaps, operations, string.Format("Rename feature '{0}' to '{1}'. Suboperations:", this.Name, newName), "Feature", this.PathWithName(newName), TreeItemType.Feature);
        }
    }
}
