using System;
using System.Collections.Generic;
using System.Linq;
using Tordadex.MsiEditor.Helpers;

namespace Tordadex.MsiEditor.FileOperations
{
    /// <summary>
    /// A folder that files are added to: a directory of the package, or a new one (a folder of a
    /// tree being added) that gets a Directory row.
    /// </summary>
    public class DirectoryInfoContainer : BaseInfoContainer
    {
        private string relativeTargetPath;

        /// <summary>
        /// Initializes a new instance of the <see cref="DirectoryInfoContainer"/> class for the
        /// folder <paramref name="name"/> under the directory <paramref name="parent"/> (a key, with
        /// '*' when the parent is new). The package's directory with that key, or under that parent
        /// with that target name, is taken as it is (<see cref="ExitingFolderName"/> is its
        /// DefaultDir); otherwise the folder is new and gets a key that neither the Directory table
        /// nor <paramref name="directories"/> (the folders collected so far, may be null) has.
        /// </summary>
        public DirectoryInfoContainer(string name, string parent, Msi msi, bool isRoot, List<DirectoryInfoContainer> directories)
        {
            this.Name = name;
            this.Parent = parent;
            this.IsRoot = isRoot;
            string parentKey = Normalize(parent) ?? string.Empty;
            MsiTable table = msi.Tables["Directory"];
            List<MsiRow> rows = table == null ? new List<MsiRow>() : table.Rows.Where(row => row.RowState != MsiRowState.Deleted).ToList();
            Func<MsiRow, bool> underParent = row => ((row["Directory_Parent"] as string) ?? string.Empty) == parentKey;
            MsiRow existing = rows.FirstOrDefault(row => (string)row["Directory"] == name && underParent(row))
                ?? rows.FirstOrDefault(row => underParent(row) && string.Equals(new MsiPath(row["DefaultDir"] as string).LongName, name, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                this.KeyName = (string)existing["Directory"];
                this.ExitingFolderName = (string)existing["DefaultDir"];
                return;
            }

            this.KeyName = UniqueKey(name, key => (table != null && table.Rows.GetByKeys(key) != null) || (directories != null && directories.Any(directory => directory.KeyName == key)));
        }

        /// <summary>
        /// Gets the folder's name as given (a folder name, or the key of a directory of the package).
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets or sets the key of the parent directory, with '*' when the parent is new.
        /// </summary>
        public string Parent { get; set; }

        /// <summary>
        /// Gets or sets whether the folder is one the user chose (not a subfolder found under one).
        /// </summary>
        public bool IsRoot { get; set; }

        /// <summary>
        /// Gets or sets the DefaultDir of the package's directory that the folder is, or null for a
        /// new folder.
        /// </summary>
        public string ExitingFolderName { get; set; }

        /// <summary>
        /// Gets or sets the folder's target path relative to the root, which the window also lists
        /// beside a new folder (<see cref="BaseInfoContainer.InformationField"/>).
        /// </summary>
        public string RelativeTargetPath
        {
            get
            {
                return this.relativeTargetPath;
            }

            set
            {
                this.relativeTargetPath = value;
                this.InformationField = value;
            }
        }
    }
}
