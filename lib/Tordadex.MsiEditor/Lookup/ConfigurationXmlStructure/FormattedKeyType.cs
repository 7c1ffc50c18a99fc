namespace Tordadex.MsiEditor.Lookup.ConfigurationXmlStructure
{
    /// <summary>
    /// What a bracket being typed in formatted text asks for: "[" a property, "[%" an environment
    /// variable, "[~" a constant of the configuration, "[#" a folder, "[$" a file, "[!" a file's
    /// short name. <see cref="Default"/> is no bracket.
    /// </summary>
    public enum FormattedKeyType
    {
        Default = 0,
        Property,
        Environment,
        Config,
        ExistingFolder,
        File,
        FileDisk
    }
}
