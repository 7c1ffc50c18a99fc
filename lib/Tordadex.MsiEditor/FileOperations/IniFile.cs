using System.Collections.Generic;
using System.IO;

namespace Tordadex.MsiEditor.FileOperations
{
    /// <summary>
    /// An .ini file chosen in the Add Files window, read into the entries that become rows of the
    /// IniFile table.
    /// </summary>
    public class IniFile
    {
        /// <summary>
        /// Reads the file at <paramref name="fullPath"/> in its detected encoding.
        /// </summary>
        public IniFile(string fullPath)
        {
            this.FullPath = fullPath;
            this.Entries = new List<IniFileEntry>();
            try
            {
                var encoding = EncodingDetector.GetFileEncoding(fullPath, null);
                this.IsLoadSuccess = IniFileParser.ValidateAndFill(fullPath, encoding, this.Entries) == IniFileParser.ParseResult.Success
                    && this.Entries.Count > 0;
            }
            catch (IOException)
            {
                this.IsLoadSuccess = false;
            }
        }

        public string FullPath { get; private set; }

        /// <summary>
        /// Gets the file's name without its folder.
        /// </summary>
        public string FileName
        {
            get { return Path.GetFileName(this.FullPath); }
        }

        /// <summary>
        /// Gets whether the file was read, is valid and has at least one key=value entry.
        /// </summary>
        public bool IsLoadSuccess { get; private set; }

        /// <summary>
        /// Gets the key=value lines in file order.
        /// </summary>
        public List<IniFileEntry> Entries { get; private set; }

        /// <summary>
        /// Gets or sets the Component_ of the IniFile rows.
        /// </summary>
        public string ComponentName { get; set; }

        /// <summary>
        /// Gets or sets the DirProperty of the IniFile rows: the directory the file is written to.
        /// </summary>
        public string DirProperty { get; set; }
    }
}
