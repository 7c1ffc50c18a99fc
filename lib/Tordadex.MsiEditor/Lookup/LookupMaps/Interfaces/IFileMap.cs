namespace Tordadex.MsiEditor.Lookup.LookupMaps.Interfaces
{
    /// <summary>
    /// The files of one table by key, with their target paths.
    /// </summary>
    public interface IFileMap
    {
        LookupMapType MapType { get; }

        /// <summary>
        /// Gets the file with this key, or null.
        /// </summary>
        FileMapItem this[string key] { get; }
    }
}
