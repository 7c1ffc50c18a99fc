using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Tordadex.MsiEditor.Lookup.ConfigurationXmlStructure;

namespace Tordadex.MsiEditor.Lookup
{
    /// <summary>
    /// The lists the cell editors of a package offer: the keys a foreign-key column can take
    /// (<see cref="LookupStorage"/>) and the keys with extra information
    /// (<see cref="SpecialLookupStorage"/>). The lists handed out are kept up to date in place.
    /// </summary>
    public class LookupHelper
    {
        internal LookupHelper(Msi msi)
        {
            this.LookupStorage = new LookupStorage(msi);
            this.SpecialLookupStorage = new SpecialLookupStorage(msi);
        }

        /// <summary>
        /// Gets whether the lists can be used: the package's lookups are built.
        /// </summary>
        public bool IsLoaded { get; internal set; }

        public LookupStorage LookupStorage { get; private set; }

        public SpecialLookupStorage SpecialLookupStorage { get; private set; }

        /// <summary>
        /// The items ordered by their text, ignoring case.
        /// </summary>
        public static List<SpecialLookupCollectionItem> SortCollection(IEnumerable<SpecialLookupCollectionItem> items)
        {
            return items.OrderBy(item => item.Text, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The menu items of a bit-flag column from its configured groups
        /// (<see cref="MsiXmlColumn.AttributeGroups"/>): each group's values, with an item
        /// without a name between two groups. Empty for no groups.
        /// </summary>
        public static ObservableCollection<MaskedAttributeCollectionItem> GenerateMaskedAttributesCollection(object attributeGroups)
        {
            var items = new ObservableCollection<MaskedAttributeCollectionItem>();
            var groups = attributeGroups as IEnumerable<MsiXmlAttributeGroup>;
            if (groups == null)
            {
                return items;
            }

            foreach (MsiXmlAttributeGroup group in groups)
            {
                if (items.Count > 0)
                {
                    items.Add(new MaskedAttributeCollectionItem(null, 0, null, group.Name, group.Type));
                }

                foreach (MsiXmlAttribute attribute in group.Attributes ?? new List<MsiXmlAttribute>())
                {
                    items.Add(new MaskedAttributeCollectionItem(attribute.Name, attribute.Value, attribute.Description, group.Name, group.Type));
                }
            }

            return items;
        }

        /// <summary>
        /// Brings the lists handed out up to date after changes of <paramref name="tableNames"/>
        /// (a null name: all tables).
        /// </summary>
        internal void Update(ICollection<string> tableNames)
        {
            this.LookupStorage.Update(tableNames);
            this.SpecialLookupStorage.Update();
            this.IsLoaded = true;
        }
    }
}
