namespace Tordadex.MsiEditor.Lookup.LookupMaps
{
    /// <summary>
    /// A directory shown by a directory tree item; an item shows several when they resolve to the
    /// same folder.
    /// </summary>
    public class ExpandedDirId
    {
        internal ExpandedDirId(DirectoryPath directoryPath)
        {
            this.DirectoryPath = directoryPath;
        }

        public DirectoryPath DirectoryPath { get; private set; }
    }
}
