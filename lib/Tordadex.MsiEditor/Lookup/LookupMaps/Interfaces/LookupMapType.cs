namespace Tordadex.MsiEditor.Lookup.LookupMaps.Interfaces
{
    /// <summary>
    /// Which table a file map holds: the File table (<see cref="Include"/>) or the IniFile table.
    /// </summary>
    public enum LookupMapType
    {
        Include,
        IniFile
    }
}
