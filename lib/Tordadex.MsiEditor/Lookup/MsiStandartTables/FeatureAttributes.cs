namespace Tordadex.MsiEditor.Lookup.MsiStandartTables
{
    /// <summary>
    /// The install-state bits of the Attributes column of the Feature table.
    /// </summary>
    public enum FeatureAttributes
    {
        FavorLocal = 0,
        FavorSource = 1,
        Unset = 2
    }
}
