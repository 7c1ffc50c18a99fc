namespace Tordadex.MsiEditor.Lookup.ConfigurationXmlStructure
{
    /// <summary>
    /// How the editors treat a column of the lookup configuration. The grid and the tab editors
    /// name the same kinds differently: <see cref="ForeignKey"/> is <see cref="Lookup"/>,
    /// <see cref="SpecialLookup"/> is <see cref="ExtraInfo"/> and <see cref="Masked"/> is
    /// <see cref="Bitfield"/>.
    /// </summary>
    public enum MsiXmlColumnType
    {
        /// <summary>
        /// Not configured: the editor follows the column's data type.
        /// </summary>
        None = 0,

        /// <summary>
        /// A GUID in braces, upper case.
        /// </summary>
        Guid,

        /// <summary>
        /// A number that is not negative (sizes, sequences).
        /// </summary>
        Numeric,

        /// <summary>
        /// Formatted text: it may name properties, directories, files and components in brackets.
        /// </summary>
        Formatted,

        /// <summary>
        /// A key of another table: the editor offers the keys of the referenced tables.
        /// </summary>
        Lookup,

        ForeignKey = Lookup,

        /// <summary>
        /// A key of another table offered with extra information, such as a directory with its
        /// target path (see <see cref="MsiXmlColumn.SpecialLookupType"/>).
        /// </summary>
        ExtraInfo,

        SpecialLookup = ExtraInfo,

        /// <summary>
        /// Bit flags, offered in the groups of <see cref="MsiXmlColumn.AttributeGroups"/>.
        /// </summary>
        Bitfield,

        Masked = Bitfield
    }
}
