namespace Tordadex.MsiEditor.Lookup
{
    /// <summary>
    /// The kind of a registry value entered by the user, as the Registry table writes it (see
    /// <see cref="Helpers.Helper.GetMsiValueFromString"/>). A string is the default.
    /// </summary>
    public enum RegistryType
    {
        singleline = 0,
        expandable = 1,
        multilineString = 2,
        integer = 3,
        binary = 4
    }
}
