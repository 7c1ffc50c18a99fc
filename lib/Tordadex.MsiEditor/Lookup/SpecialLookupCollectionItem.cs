namespace Tordadex.MsiEditor.Lookup
{
    /// <summary>
    /// An item of a special list: the text to choose and the information shown beside it.
    /// </summary>
    public class SpecialLookupCollectionItem
    {
        public SpecialLookupCollectionItem(string text, string infoField)
        {
            this.Text = text;
            this.InfoField = infoField;
        }

        public string Text { get; private set; }

        public string InfoField { get; private set; }

        public override string ToString()
        {
            return this.Text;
        }
    }
}
