using System;

namespace Tordadex.MsiEditor.Lookup.LookupMaps
{
    /// <summary>
    /// The parts of <see cref="LookupMaps"/> that a table's change brings up to date.
    /// </summary>
    [Flags]
    internal enum MapParts
    {
        None = 0,
        Directories = 1,
        Components = 2,
        Features = 4,
        ComponentChildren = 8,
        Files = 16,
        Registry = 32,
        Shortcuts = 64,
        Properties = 128,
        OdbcDataSources = 256,
        All = 511
    }
}
