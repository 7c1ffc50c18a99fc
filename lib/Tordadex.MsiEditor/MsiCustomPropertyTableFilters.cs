using System;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// Which properties the properties tab shows: public ones (names without lower-case letters)
    /// and private ones.
    /// </summary>
    public class MsiCustomPropertyTableFilters
    {
        private bool showPublic = true;
        private bool showPrivate = true;

        public event EventHandler SomePropertyIsChanged;

        public bool ShowPublic
        {
            get { return this.showPublic; }
            set { this.Set(ref this.showPublic, value); }
        }

        public bool ShowPrivate
        {
            get { return this.showPrivate; }
            set { this.Set(ref this.showPrivate, value); }
        }

        /// <summary>
        /// Whether a property of that name is shown.
        /// </summary>
        internal bool Shows(string property)
        {
            bool isPublic = property == property.ToUpperInvariant();
            return isPublic ? this.showPublic : this.showPrivate;
        }

        private void Set(ref bool field, bool value)
        {
            if (field != value)
            {
                field = value;
                if (this.SomePropertyIsChanged != null)
                {
                    this.SomePropertyIsChanged(this, EventArgs.Empty);
                }
            }
        }
    }
}
