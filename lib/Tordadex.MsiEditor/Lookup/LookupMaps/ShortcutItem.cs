namespace Tordadex.MsiEditor.Lookup.LookupMaps
{
    /// <summary>
    /// A row of the Shortcut table in the shortcut list.
    /// </summary>
    public class ShortcutItem
    {
        internal ShortcutItem(MsiRow row)
        {
            this.CurrentMsiRow = row;
        }

        public MsiRow CurrentMsiRow { get; private set; }

        /// <summary>
        /// Gets or sets whether the shortcut is selected in the list.
        /// </summary>
        public bool IsSelected { get; set; }
    }
}
