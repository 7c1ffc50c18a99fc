using System.Collections.Generic;

namespace Tordadex.MsiEditor.Lookup.LookupMaps
{
    /// <summary>
    /// Items by key, where looking up a key that is missing (or null) gives null.
    /// </summary>
    public class KeyedMap<T> : Dictionary<string, T>
        where T : class
    {
        /// <summary>
        /// Gets the item with this key, or null.
        /// </summary>
        public new T this[string key]
        {
            get
            {
                T value;
                return key != null && this.TryGetValue(key, out value) ? value : null;
            }

            internal set
            {
                base[key] = value;
            }
        }
    }
}
