using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tordadex.MsiEditor.Lookup.LookupMaps;

namespace Tordadex.MsiEditor.UndoRedo
{
    /// <summary>
    /// Several operations done and undone as one, in order and in reverse; the lookups of the
    /// package follow their changes once.
    /// </summary>
    public class GroupOperation : BaseUndoRedo
    {
        public GroupOperation()
        {
            this.Type = OperationType.UpdateRow;
            this.Operations = new List<BaseUndoRedo>();
            this.Details = new List<string>();
        }

        public GroupOperation(List<BaseUndoRedo> operations, Msi msi, string description, string tableName, List<string> details)
            : this()
        {
            this.Operations = operations;
            this.Msi = msi;
            this.Description = description;
            this.TableName = tableName;
            this.Details = details ?? new List<string>();
        }

        public List<BaseUndoRedo> Operations { get; set; }

        /// <summary>
        /// Gets or sets a line for each sub-operation, shown under the description.
        /// </summary>
        public List<string> Details { get; set; }

        /// <summary>
        /// Gets or sets the path of the tree item that showing the operation selects, or null.
        /// </summary>
        public string TreeItemPath { get; set; }

        /// <summary>
        /// Gets or sets the kind of that tree item, which tells its tree.
        /// </summary>
        public TreeItemType TreeItemKind { get; set; }

        /// <summary>
        /// Selects <paramref name="treeItem"/> (when not null) and has <see cref="View"/> select the
        /// item at its path again.
        /// </summary>
        public void SetTreeItemToSelect(TreeItemBase treeItem)
        {
            this.TreeItemPath = treeItem == null ? null : treeItem.FullPathInTree;
            if (treeItem != null)
            {
                this.TreeItemKind = treeItem.TreeItemType;
                this.SelectTreeItem();
            }
        }

        public override void Do()
        {
            this.AsOneChange(() =>
            {
                foreach (BaseUndoRedo operation in this.Operations)
                {
                    operation.Do();
                }
            });
        }

        public override void Undo()
        {
            this.AsOneChange(() =>
            {
                foreach (BaseUndoRedo operation in Enumerable.Reverse(this.Operations))
                {
                    operation.Undo();
                }
            });
        }

        /// <summary>
        /// Shows the operation's table, and selects its tree item when the tree has it.
        /// </summary>
        public override void View()
        {
            base.View();
            this.SelectTreeItem();
        }

        internal override void Bind(Msi msi)
        {
            base.Bind(msi);
            BindAll(this.Operations, msi);
        }

        internal override void Mark()
        {
            MarkAll(this.Operations);
        }

        /// <summary>
        /// Runs the sub-operations with the lookups following their changes once, at the end.
        /// </summary>
        private void AsOneChange(Action change)
        {
            if (this.Msi == null)
            {
                change();
                return;
            }

            this.Msi.SuspendLookupUpdatesDuring(change, true);
        }

        private void SelectTreeItem()
        {
            if (this.TreeItemPath == null || this.Msi == null)
            {
                return;
            }

            IEnumerable roots = this.Msi.LookupMaps.TreeOf(this.TreeItemKind);
            TreeItemBase item = TreeItemBase.FindTreeItem(roots, this.TreeItemPath);
            if (item != null)
            {
                TreeItemBase.SelectItemInTree(roots, item);
            }
        }
    }
}
