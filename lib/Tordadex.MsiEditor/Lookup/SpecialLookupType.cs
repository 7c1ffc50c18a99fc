namespace Tordadex.MsiEditor.Lookup
{
    /// <summary>
    /// The lists of <see cref="SpecialLookupStorage"/>: each item is a key with extra information.
    /// </summary>
    public enum SpecialLookupType
    {
        /// <summary>
        /// No special list.
        /// </summary>
        None = 0,

        /// <summary>
        /// The directories, with their target paths.
        /// </summary>
        Directory,

        /// <summary>
        /// The properties that hold a folder: the directories and the standard folders, with their
        /// target paths.
        /// </summary>
        Property,

        /// <summary>
        /// The files, with their target paths.
        /// </summary>
        File,

        /// <summary>
        /// The components, with the target paths of their directories.
        /// </summary>
        Component,

        /// <summary>
        /// The constants of formatted text listed in the configuration.
        /// </summary>
        Config
    }
}
