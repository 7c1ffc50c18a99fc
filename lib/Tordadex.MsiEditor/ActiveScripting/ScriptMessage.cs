namespace Tordadex.MsiEditor.ActiveScripting
{
    /// <summary>
    /// A line of the Active Scripting message list: a title such as "Error" or "Information",
    /// and its text.
    /// </summary>
    public class ScriptMessage
    {
        public ScriptMessage(string title, string text)
        {
            this.Title = title;
            this.Text = text;
        }

        public string Title { get; private set; }

        public string Text { get; private set; }
    }
}
