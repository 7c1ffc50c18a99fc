namespace Tordadex.MsiEditor.Lookup.LookupMaps
{
    /// <summary>
    /// A row of the Feature table.
    /// </summary>
    public class FeatureMapItem
    {
        internal FeatureMapItem(string mapItemId, MsiRow row)
        {
            this.MapItemId = mapItemId;
            this.CurrentMsiRow = row;
        }

        public string MapItemId { get; private set; }

        public MsiRow CurrentMsiRow { get; private set; }

        public string FeatureParentId { get; internal set; }

        /// <summary>
        /// Gets the parent feature, or null for a top feature (or one whose parent is missing).
        /// </summary>
        public FeatureMapItem Parent { get; internal set; }

        public string FeatureTitle { get; internal set; }

        public string FeatureDescription { get; internal set; }

        public short? FeatureDisplayLevel { get; internal set; }

        public short FeatureLevel { get; internal set; }

        public short FeatureAttributes { get; internal set; }
    }
}
