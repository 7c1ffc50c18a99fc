using System;
using System.Collections.Generic;
using System.Linq;
using Tordadex.MsiEditor.UndoRedo;

namespace Tordadex.MsiEditor.Lookup.LookupMaps
{
    /// <summary>
    /// A table under a component of the feature tree, named after the table: the rows of it that
    /// belong to the component.
    /// </summary>
    public class ComponentChildTreeItem : TreeItemBase
    {
        internal ComponentChildTreeItem(LookupMaps lookupMaps, string tableName, TreeItemBase parent, IEnumerable<MsiRowLink> linkedRows)
            : base(lookupMaps, tableName, TreeItemType.ComponentChild, parent)
        {
            this.LinkedRows = linkedRows.ToList();
        }

        /// <summary>
        /// Gets the rows of the table that belong to the component; each link's target is the
        /// column holding the component.
        /// </summary>
        public IEnumerable<MsiRowLink> LinkedRows { get; private set; }

        /// <summary>
        /// Deletes the rows of the table that belong to the component, and the rows that depend
        /// on them.
        /// </summary>
        public override void DeleteLinkedMapItems()
        {
            List<BaseUndoRedo> operations = LinkedRowsOperations.DeleteRows(this.LookupMaps, this.LinkedRows.Select(link => link.Row));
            LinkedRowsOperations.Run(this.LookupMaps, operations, string.Format("Delete the {0} rows of component '{1}'. Suboperations:", this.Name, this.Parent.Name), this.Name, null, TreeItemType.ComponentChild);
        }

        /// <summary>
        /// A table name cannot be changed from the tree.
        /// </summary>
        protected override void Rename(string newName)
        {
            throw new NotSupportedException("The table under a component cannot be renamed.");
        }
    }
}
