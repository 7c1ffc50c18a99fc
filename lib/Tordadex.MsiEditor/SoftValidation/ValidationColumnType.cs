namespace Tordadex.MsiEditor.SoftValidation
{
    /// <summary>
    /// What the soft validation checks a column's values as.
    /// </summary>
    public enum ValidationColumnType
    {
        /// <summary>Not checked.</summary>
        None,

        /// <summary>A name: a letter or underscore, then letters, digits, underscores and periods.</summary>
        Identifier,

        /// <summary>A Directory.DefaultDir value: "[short|]long[:[short|]long]".</summary>
        DefaultDir,

        /// <summary>A reference to a row of the Directory table.</summary>
        Directory_,

        /// <summary>A property name.</summary>
        Property,

        /// <summary>Formatted text whose [NAME] references name properties or directories.</summary>
        Command
    }
}
