using System.Collections.Generic;
using System.Linq;
using Tordadex.MsiEditor.Helpers;
using Tordadex.MsiEditor.UndoRedo;

namespace Tordadex.MsiEditor.Lookup.LookupMaps
{
    /// <summary>
    /// A folder of the directory tree: the directories that resolve to it (a directory whose
    /// target is "." joins its parent's folder, directories of the same name under one folder
    /// share it). A standard folder or a root is named by its identifier, another folder by its
    /// long target name. Renaming sets the target name in DefaultDir.
    /// </summary>
    public class DirectoryTreeItem : TreeItemBase
    {
        private readonly List<ExpandedDirId> ids = new List<ExpandedDirId>();

        internal DirectoryTreeItem(LookupMaps lookupMaps, string name, TreeItemBase parent, DirectoryPath directory, bool isSystemFolder)
            : base(lookupMaps, name, TreeItemType.Directory, parent)
        {
            this.IsSystemFolder = isSystemFolder;
            this.AddDirectory(directory);
        }

        /// <summary>
        /// Gets the key of the folder's first directory.
        /// </summary>
        public string DirectoryId
        {
            get { return this.ids[0].DirectoryPath.MapItemId; }
        }

        /// <summary>
        /// Gets the directories of the folder, as <see cref="ExpandedDirId"/> items.
        /// </summary>
        public IEnumerable<object> IdList
        {
            get { return this.ids; }
        }

        /// <summary>
        /// Gets whether the folder is a standard folder or a root, which keeps its name.
        /// </summary>
        public bool IsSystemFolder { get; private set; }

        public override void DeleteLinkedMapItems()
        {
            List<BaseUndoRedo> operations = LinkedRowsOperations.DeleteRows(this.LookupMaps, this.ids.Select(id => id.DirectoryPath.CurrentMsiRow));
            LinkedRowsOperations.Run(this.LookupMaps, operations, string.Format("Delete directory '{0}'. Suboperations:", this.FullPathInTree), "Directory", null, TreeItemType.Directory);
        }

        /// <summary>
        /// Gets the directories of the folder.
        /// </summary>
        internal IList<ExpandedDirId> Directories
        {
            get { return this.ids; }
        }

        internal void AddDirectory(DirectoryPath directory)
        {
            this.ids.Add(new ExpandedDirId(directory));
        }

        protected override void Rename(string newName)
        {
            var operations = new List<BaseUndoRedo>();
            foreach (DirectoryPath directory in this.ids.Select(id => id.DirectoryPath).Where(directory => directory.TargetName != null))
            {
                MsiRow row = directory.CurrentMsiRow;
                MsiColumn column = row.Table.Columns["DefaultDir"];
                string oldValue = row[column.IndexOf] as string;
                string source = new MsiPath(oldValue).Source;
                string newValue = Helper.GetComplexFileName(newName) + (source == null ? string.Empty : ":" + source);
                operations.Add(new EditCellOperation(row, column, oldValue, newValue));
            }

            LinkedRowsOperations.Run(this.LookupMaps, operations, string.Format("Rename directory '{0}' to '{1}'. Suboperations:", this.Name, newName), "Directory", this.PathWithName(newName), TreeItemType.Directory);
        }
    }
}
