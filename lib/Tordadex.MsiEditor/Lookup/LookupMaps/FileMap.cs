using Tordadex.MsiEditor.Lookup.LookupMaps.Interfaces;

namespace Tordadex.MsiEditor.Lookup.LookupMaps
{
    /// <summary>
    /// The files of the File or IniFile table by key.
    /// </summary>
    public class FileMap : KeyedMap<FileMapItem>, IFileMap
    {
        internal FileMap(LookupMapType mapType)
        {
            this.MapType = mapType;
        }

        public LookupMapType MapType { get; private set; }
    }
}
