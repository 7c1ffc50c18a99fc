using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Tordadex.MsiEditor.UndoRedo
{
    /// <summary>
    /// A registry value to import: one row of the .reg import grid, with the component it will
    /// belong to.
    /// </summary>
    public class RegItem : INotifyPropertyChanged
    {
        private ComboboxItem component;

        public RegItem(string name, string value, int rootIndex, string parentKey, string parentKeyWithoutRoot, string regItemType)
        {
            this.Name = name;
            this.Value = value;
            this.RootIndex = rootIndex;
            this.ParentKey = parentKey;
            this.ParentKeyWithoutRoot = parentKeyWithoutRoot;
            this.RegItemType = regItemType;
            this.ComponentList = new ObservableCollection<ComboboxItem>();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets the value name ("" for the key's default value).
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets or sets the value as the Registry table's Value column will hold it.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Gets the Registry table's Root number of the key.
        /// </summary>
        public int RootIndex { get; private set; }

        /// <summary>
        /// Gets the key with its root, as the .reg file writes it.
        /// </summary>
        public string ParentKey { get; private set; }

        /// <summary>
        /// Gets the key below its root, as the Registry table's Key column will hold it.
        /// </summary>
        public string ParentKeyWithoutRoot { get; private set; }

        /// <summary>
        /// Gets the registry type name from the .reg file ("REG_SZ", "REG_DWORD"...).
        /// </summary>
        public string RegItemType { get; private set; }

        /// <summary>
        /// Gets the components the value may go to: those of the package, and the new one proposed
        /// for its key.
        /// </summary>
        public ObservableCollection<ComboboxItem> ComponentList { get; private set; }

        /// <summary>
        /// Gets or sets the component the value goes to (one of <see cref="ComponentList"/>).
        /// </summary>
        public ComboboxItem Component
        {
            get
            {
                return this.component;
            }

            set
            {
                this.component = value;
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("Component"));
                }
            }
        }
    }
}
