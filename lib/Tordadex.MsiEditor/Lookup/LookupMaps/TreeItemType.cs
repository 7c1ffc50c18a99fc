namespace Tordadex.MsiEditor.Lookup.LookupMaps
{
    /// <summary>
    /// The kinds of items in the editor's trees. The trees built from a package use Directory,
    /// Feature, Component, ComponentChild and Registry; the views also know a root item. A
    /// component's child (the rows of one table linked to the component) is also called a
    /// component group.
    /// </summary>
    public enum TreeItemType
    {
        Directory,
        Feature,
        Component,
        ComponentChild,
        ComponentGroup = ComponentChild,
        Registry,
        IROOT
    }
}
