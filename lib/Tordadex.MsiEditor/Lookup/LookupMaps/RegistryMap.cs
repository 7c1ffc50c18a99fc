using System.Collections.Generic;

namespace Tordadex.MsiEditor.Lookup.LookupMaps
{
    /// <summary>
    /// The registry values by key, and the registry tree (the roots, then a key name a level).
    /// </summary>
    public class RegistryMap : KeyedMap<RegistryMapItem>
    {
        public IEnumerable<RegistryTreeItem> RegistryTree { get; internal set; }
    }
}
