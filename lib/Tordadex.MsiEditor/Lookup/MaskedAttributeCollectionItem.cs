namespace Tordadex.MsiEditor.Lookup
{
    /// <summary>
    /// A value of a bit-flag column for its editor's menu; an item without a name separates two
    /// groups.
    /// </summary>
    public class MaskedAttributeCollectionItem
    {
        public MaskedAttributeCollectionItem(string attributeName, int attributeValue, string attributeDescription, string attributeGroup, string groupType)
        {
            this.AttributeName = attributeName;
            this.AttributeValue = attributeValue;
            this.AttributeDescription = attributeDescription;
            this.AttributeGroup = attributeGroup;
            this.GroupType = groupType;
        }

        public string AttributeName { get; private set; }

        public int AttributeValue { get; private set; }

        public string AttributeDescription { get; private set; }

        /// <summary>
        /// Gets the name of the group the value belongs to.
        /// </summary>
        public string AttributeGroup { get; private set; }

        /// <summary>
        /// Gets "Exclusive" when one value of the group is chosen, "Flags" when each is set on its
        /// own.
        /// </summary>
        public string GroupType { get; private set; }
    }
}
