namespace Tordadex.MsiEditor
{
    /// <summary>
    /// The kind of a column filter item.
    /// </summary>
    public enum FilterItemType
    {
        /// <summary>Rows whose cell text equals the item's text pass.</summary>
        TextItem
    }
}
