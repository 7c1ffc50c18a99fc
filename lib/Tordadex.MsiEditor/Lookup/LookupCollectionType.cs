namespace Tordadex.MsiEditor.Lookup
{
    /// <summary>
    /// Tables whose keys <see cref="LookupStorage"/> lists on their own.
    /// </summary>
    public enum LookupCollectionType
    {
        Directory,
        Component,
        Feature
    }
}
