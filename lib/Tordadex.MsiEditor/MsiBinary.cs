namespace Tordadex.MsiEditor
{
    /// <summary>
    /// The value of a binary (stream) cell. A value read from the package has no
    /// <see cref="FilePath"/>: its data stays in the package. A value given a file path is written
    /// from that file into the stream when the package is saved.
    /// </summary>
    public class MsiBinary
    {
        /// <summary>
        /// Gets or sets the file the data comes from, or null when the data is in the package.
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// Gets or sets the size of the data in bytes.
        /// </summary>
        public long Size { get; set; }

        public override string ToString()
        {
            return "[Binary Data]";
        }
    }
}
