using System.Collections.Generic;

namespace Tordadex.MsiEditor.Lookup.LookupMaps
{
    /// <summary>
    /// The registry values by key, and the registry tree (the roots, then a key name a level).
    /// </summary>
    public class RegistryMap : Dictionary<string, RegistryMapItem>
    {
        public IEnumerable<RegistryTreeItem> RegistryTree { get; internal set; }

        /// <summary>
        /// Gets the registry value with this key, or null.
        /// </summary>
        public new RegistryMapItem this[string key]
        {
            get
            {
                RegistryMapItem value;
                return key != null && this.TryGetValue(key, out value) ? value : null;
            }

            internal set
            {
                base[key] = value;
            }
        }
    }
}
