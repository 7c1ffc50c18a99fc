namespace Tordadex.MsiEditor.Lookup.LookupMaps
{
    /// <summary>
    /// The registry roots, valued as the Root column of the Registry table stores them.
    /// <see cref="HKMU"/> is the per-machine or per-user root, chosen by ALLUSERS at install time.
    /// </summary>
    public enum RegistryHive
    {
        HKMU = -1,
        HKCR = 0,
        HKCU = 1,
        HKLM = 2,
        HKU = 3
    }
}
