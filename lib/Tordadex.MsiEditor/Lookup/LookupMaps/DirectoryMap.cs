using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Tordadex.MsiEditor.Lookup.LookupMaps
{
    /// <summary>
    /// The directories by key, and the directory tree.
    /// </summary>
    public class DirectoryMap : Dictionary<string, DirectoryPath>
    {
        public ObservableCollection<DirectoryTreeItem> DirectoryTree { get; internal set; }

        /// <summary>
        /// Gets the directory with this key, or null.
        /// </summary>
        public new DirectoryPath this[string key]
        {
            get
            {
                DirectoryPath value;
                return key != null && this.TryGetValue(key, out value) ? value : null;
            }

            internal set
            {
                base[key] = value;
            }
        }
    }
}
