using System.Collections.ObjectModel;

namespace Tordadex.MsiEditor.Lookup.LookupMaps
{
    /// <summary>
    /// The directories by key, and the directory tree.
    /// </summary>
    public class DirectoryMap : KeyedMap<DirectoryPath>
    {
        public ObservableCollection<DirectoryTreeItem> DirectoryTree { get; internal set; }
    }
}
