using System.Collections.Generic;
using Tordadex.MsiEditor.Lookup.LookupMaps.Interfaces;

namespace Tordadex.MsiEditor.Lookup.LookupMaps
{
    /// <summary>
    /// The files of the File or IniFile table by key.
    /// </summary>
    public class FileMap : Dictionary<string, FileMapItem>, IFileMap
    {
        internal FileMap(LookupMapType mapType)
        {
            this.MapType = mapType;
        }

        public LookupMapType MapType { get; private set; }

        /// <summary>
        /// Gets the file with this key, or null.
        /// </summary>
        public new FileMapItem this[string key]
        {
            get
            {
                FileMapItem value;
                return key != null && this.TryGetValue(key, out value) ? value : null;
            }

            internal set
            {
                base[key] = value;
            }
        }
    }
}
