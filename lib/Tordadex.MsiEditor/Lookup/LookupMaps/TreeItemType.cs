namespace Tordadex.MsiEditor.Lookup.LookupMaps
{
    /// <summary>
    /// The kinds of items in the editor's trees. The trees built from a package use Directory,
    /// Feature, Component, ComponentChild and Registry; the views also know a component group and
    /// a root item.
    /// </summary>
    public enum TreeItemType
    {
        Directory,
        Feature,
        Component,
        ComponentChild,
        ComponentGroup,
        Registry,
        IROOT
    }
}
