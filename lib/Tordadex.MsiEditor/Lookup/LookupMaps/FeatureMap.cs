using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Tordadex.MsiEditor.Lookup.LookupMaps
{
    /// <summary>
    /// The features by key, and the feature tree (features, their components, and under each
    /// component the tables whose rows belong to it).
    /// </summary>
    public class FeatureMap : KeyedMap<FeatureMapItem>
    {
        public ObservableCollection<FeatureTreeItem> FeatureTree { get; internal set; }

        /// <summary>
        /// Gets the component items whose children changed in place at the last update.
        /// </summary>
        public IEnumerable<ComponentTreeItem> UpdatedComponentTreeItems { get; internal set; }
    }
}
