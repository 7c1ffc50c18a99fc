namespace Tordadex.MsiEditor
{
    /// <summary>
    /// The state of a table: as a property, whether it was changed, added or removed; in
    /// <see cref="TableStateChangedEventArgs"/> also <see cref="Up"/> (the table got its first row)
    /// and <see cref="Down"/> (it lost its last row). <see cref="Normal"/> is another name of
    /// <see cref="NotChanged"/>.
    /// </summary>
    public enum MsiTableState
    {
        NotChanged,
        Changed,
        New,
        Removed,
        Up,
        Down,
        Normal = NotChanged
    }
}
