namespace Tordadex.MsiEditor.FileOperations
{
    /// <summary>
    /// One key=value line of an .ini file with its section: one row of the IniFile table.
    /// </summary>
    public class IniFileEntry
    {
        public IniFileEntry(string section, string key, string value)
        {
            this.Section = section;
            this.Key = key;
            this.Value = value;
        }

        public string Section { get; private set; }

        public string Key { get; private set; }

        public string Value { get; private set; }
    }
}
