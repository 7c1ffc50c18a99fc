namespace Tordadex.MsiEditor.Lookup.MsiStandartTables
{
    /// <summary>
    /// The views that the editor builds over the real tables (files, registry, properties).
    /// </summary>
    public enum MsiCustomTables
    {
        FileSystem,
        Registry,
        Propetry,
        CustomAction
    }
}
