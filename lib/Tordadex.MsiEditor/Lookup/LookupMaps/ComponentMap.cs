namespace Tordadex.MsiEditor.Lookup.LookupMaps
{
    /// <summary>
    /// The components by key.
    /// </summary>
    public class ComponentMap : KeyedMap<ComponentMapItem>
    {
    }
}
