namespace Tordadex.MsiEditor.Lookup.LookupMaps
{
    /// <summary>
    /// A row of the Component table.
    /// </summary>
    public class ComponentMapItem
    {
        internal ComponentMapItem(string mapItemId, MsiRow row, int attributes, string keyPath, string targetPath)
        {
            this.MapItemId = mapItemId;
            this.CurrentMsiRow = row;
            this.ComponentAttributeId = attributes;
            this.KeyPath = keyPath;
            this.ComponentInfo = targetPath;
        }

        public string MapItemId { get; private set; }

        public MsiRow CurrentMsiRow { get; private set; }

        /// <summary>
        /// Gets the Attributes value.
        /// </summary>
        public int ComponentAttributeId { get; private set; }

        public string KeyPath { get; private set; }

        /// <summary>
        /// Gets the target path of the component's directory, or null when it cannot be resolved.
        /// </summary>
        public string ComponentInfo { get; private set; }
    }
}
