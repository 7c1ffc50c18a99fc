namespace Tordadex.MsiEditor.Helpers
{
    /// <summary>
    /// A name as the Directory table's DefaultDir or the File table's FileName holds it:
    /// "target:source", each part "short|long" or a single name.
    /// </summary>
    public class MsiPath
    {
        public MsiPath(string value)
        {
            value = value ?? string.Empty;
            int colon = value.IndexOf(':');
            this.Target = colon < 0 ? value : value.Substring(0, colon);
            this.Source = colon < 0 ? null : value.Substring(colon + 1);
            int bar = this.Target.IndexOf('|');
            this.ShortName = bar < 0 ? this.Target : this.Target.Substring(0, bar);
            this.LongName = bar < 0 ? this.Target : this.Target.Substring(bar + 1);
        }

        /// <summary>
        /// Gets the target part ("short|long" or a name).
        /// </summary>
        public string Target { get; private set; }

        /// <summary>
        /// Gets the source part, or null when the value has none.
        /// </summary>
        public string Source { get; private set; }

        /// <summary>
        /// Gets the short target name.
        /// </summary>
        public string ShortName { get; private set; }

        /// <summary>
        /// Gets the long target name.
        /// </summary>
        public string LongName { get; private set; }
    }
}
