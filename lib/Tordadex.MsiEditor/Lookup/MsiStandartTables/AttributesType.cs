namespace Tordadex.MsiEditor.Lookup.MsiStandartTables
{
    /// <summary>
    /// The advertising bits of the Attributes column of the Feature table.
    /// </summary>
    public enum AttributesType : short
    {
        FeatureFavorAdvertise = 4,
        FeatureDisallowAdvertise = 8
    }
}
