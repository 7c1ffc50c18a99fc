using System.Collections.Generic;

namespace Tordadex.MsiEditor.Lookup.LookupMaps
{
    /// <summary>
    /// The components by key.
    /// </summary>
    public class ComponentMap : Dictionary<string, ComponentMapItem>
    {
        /// <summary>
        /// Gets the component with this key, or null.
        /// </summary>
        public new ComponentMapItem this[string key]
        {
            get
            {
                ComponentMapItem value;
                return key != null && this.TryGetValue(key, out value) ? value : null;
            }

            internal set
            {
                base[key] = value;
            }
        }
    }
}
