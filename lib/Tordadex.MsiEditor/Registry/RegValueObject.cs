namespace Tordadex.MsiEditor.Registry
{
    /// <summary>
    /// One value read from a .reg file: its data as text, its registry type name ("REG_SZ",
    /// "REG_EXPAND_SZ", "REG_MULTI_SZ", "REG_DWORD", "REG_QWORD", "REG_BINARY") and the key it
    /// belongs to. The value name is the key of the dictionary that holds it.
    /// </summary>
    public class RegValueObject
    {
        public RegValueObject(string parentKey, string parentKeyWithoutRoot, int rootIndex, string type, string value)
        {
            this.ParentKey = parentKey;
            this.ParentKeyWithoutRoot = parentKeyWithoutRoot;
            this.RootIndex = rootIndex;
            this.Type = type;
            this.Value = value;
        }

        /// <summary>
        /// Gets the key as the file writes it, root included ("HKEY_LOCAL_MACHINE\Software\X").
        /// </summary>
        public string ParentKey { get; private set; }

        /// <summary>
        /// Gets the key below its root ("Software\X"), as the Registry table's Key column holds it.
        /// </summary>
        public string ParentKeyWithoutRoot { get; private set; }

        /// <summary>
        /// Gets the root as the Registry table's Root column numbers it: HKEY_CLASSES_ROOT 0,
        /// HKEY_CURRENT_USER 1, HKEY_LOCAL_MACHINE 2, HKEY_USERS 3.
        /// </summary>
        public int RootIndex { get; private set; }

        public string Type { get; private set; }

        /// <summary>
        /// Gets the data as text: a string as it is; a DWORD in decimal; a multi-string as its
        /// strings each followed by a line break; binary and QWORD data as the bytes of the file,
        /// two hex digits each, separated by commas.
        /// </summary>
        public string Value { get; private set; }
    }
}
