namespace Tordadex.MsiEditor
{
    /// <summary>
    /// One entry of a column filter: while selected, rows whose cell text equals <see cref="Text"/>
    /// pass the filter.
    /// </summary>
    public class FilterItem
    {
        public FilterItem(string text, FilterItemType itemType)
        {
            this.Text = text;
            this.ItemType = itemType;
        }

        public string Text { get; private set; }

        public FilterItemType ItemType { get; private set; }

        public bool IsSelected { get; set; }

        public override string ToString()
        {
            return this.Text;
        }
    }
}
