namespace Tordadex.MsiEditor.UndoRedo
{
    /// <summary>
    /// A feature or component offered in the .reg import window's lists.
    /// </summary>
    public class ComboboxItem
    {
        public ComboboxItem(string name, int index, bool isNew)
        {
            this.Name = name;
            this.Index = index;
            this.IsNew = isNew;
        }

        /// <summary>
        /// Gets the identifier of the feature or component.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the position of its row in its table, -1 for a component the import will create.
        /// </summary>
        public int Index { get; private set; }

        /// <summary>
        /// Gets whether the feature or component is not in the package yet: the import adds it.
        /// </summary>
        public bool IsNew { get; private set; }

        public override string ToString()
        {
            return this.Name;
        }
    }
}
