namespace Tordadex.MsiEditor
{
    /// <summary>
    /// One entry of a column filter: while selected, rows whose cell text equals <see cref="Text"/>
    /// pass the filter.
    /// </summary>
    public class FilterItem
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FilterItem"/> class; every entry is a
        /// <see cref="FilterItemType.TextItem"/>.
        /// </summary>
        public FilterItem(string text, FilterItemType itemType)
        {
            this.Text = text;
        }

        public string Text { get; private set; }

        public bool IsSelected { get; set; }

        public override string ToString()
        {
            return this.Text;
        }
    }
}
