/*
 * Holds one Registry table row and its map id; registry tree keys collect these items and rename
 * or delete through their rows.
 */
namespace Tordadex.MsiEditor.Lookup.LookupMaps
{
    /// <summary>
    /// A row of the Registry table.
    /// </summary>
    public class RegistryMapItem
    {
        internal RegistryMapItem(string mapItemId, MsiRow row)
        {
            this.MapItemId = mapItemId;
            this.CurrentMsiRow = row;
        }

        public string MapItemId { get; private set; }

        /// <summary>
        /// A key rename rewrites this row's Key column, and a key deletion removes this row with
        /// the rows that depend on it.
        /// </summary>
        public MsiRow CurrentMsiRow { get; private set; }
    }
}
