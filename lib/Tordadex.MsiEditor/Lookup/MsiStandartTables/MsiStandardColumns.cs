namespace Tordadex.MsiEditor.Lookup.MsiStandartTables
{
    /// <summary>
    /// Column names of the standard tables that the editor writes by name.
    /// </summary>
    public enum MsiStandardColumns
    {
        Attributes,
        Component,
        ComponentId,
        Component_,
        DefaultDir,
        Directory,
        Directory_,
        Directory_Parent,
        Feature,
        Feature_,
        Feature_Parent,
        Key,
        KeyPath,
        Level,
        Name,
        Registry,
        Root,
        Value
    }
}
