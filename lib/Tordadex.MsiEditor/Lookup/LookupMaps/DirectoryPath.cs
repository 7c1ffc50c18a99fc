namespace Tordadex.MsiEditor.Lookup.LookupMaps
{
    /// <summary>
    /// A row of the Directory table with its resolved target path.
    /// </summary>
    public class DirectoryPath
    {
        internal DirectoryPath(string mapItemId, MsiRow row, string parentId, string targetName)
        {
            this.MapItemId = mapItemId;
            this.CurrentMsiRow = row;
            this.ParentId = parentId;
            this.TargetName = targetName;
        }

        public string MapItemId { get; private set; }

        public MsiRow CurrentMsiRow { get; private set; }

        /// <summary>
        /// Gets the parent directory, or null for a directory without one (or whose parent is
        /// missing).
        /// </summary>
        public DirectoryPath Parent { get; internal set; }

        /// <summary>
        /// Gets the target path: a root or standard folder is its own identifier, another
        /// directory is its parent's path and its target name ("." adds none). Null when the
        /// chain of parents is broken.
        /// </summary>
        public string FullTargetPath { get; internal set; }

        /// <summary>
        /// Gets the path of the directory's item in the directory tree, or null when it is not in
        /// the tree.
        /// </summary>
        public string FullTreePath { get; internal set; }

        internal string ParentId { get; private set; }

        /// <summary>
        /// Gets the long target name of DefaultDir, or null for ".".
        /// </summary>
        internal string TargetName { get; private set; }
    }
}
