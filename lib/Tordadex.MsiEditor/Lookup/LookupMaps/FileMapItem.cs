namespace Tordadex.MsiEditor.Lookup.LookupMaps
{
    /// <summary>
    /// A row of the File or IniFile table with its target path.
    /// </summary>
    public class FileMapItem
    {
        internal FileMapItem(string mapItemId, MsiRow row, string shortFileName, string fileTargetPath)
        {
            this.MapItemId = mapItemId;
            this.CurrentMsiRow = row;
            this.ShortFileName = shortFileName;
            this.FileTargetPath = fileTargetPath;
        }

        public string MapItemId { get; private set; }

        public MsiRow CurrentMsiRow { get; private set; }

        /// <summary>
        /// Gets the short name of the file ("short|long" in FileName), or its only name.
        /// </summary>
        public string ShortFileName { get; private set; }

        /// <summary>
        /// Gets the target path of the file, or null when its folder cannot be resolved.
        /// </summary>
        public string FileTargetPath { get; private set; }
    }
}
