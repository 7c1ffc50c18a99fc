namespace Tordadex.MsiEditor
{
    /// <summary>
    /// A row that refers to another through a column: <see cref="Source"/> is the column of the
    /// row referred to, <see cref="Target"/> the column of <see cref="Row"/> that holds its key.
    /// </summary>
    public class MsiRowLink
    {
        internal MsiRowLink(MsiRow row, string source, string target, bool isFormatted)
        {
            this.Row = row;
            this.Source = source;
            this.Target = target;
            this.IsFormatted = isFormatted;
        }

        public MsiRow Row { get; private set; }

        public string TableName
        {
            get { return this.Row.Table.TableName; }
        }

        public string Source { get; private set; }

        public string Target { get; private set; }

        /// <summary>
        /// Gets whether the key appears inside formatted text rather than as the whole value.
        /// </summary>
        public bool IsFormatted { get; private set; }
    }
}
