using System;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    /// <summary>
    /// Sorts by Name using the culture-sensitive string CompareTo. A null Name on this instance
    /// throws, and so does a null other.
    /// </summary>
    public class Column : ViewModelBase, IComparable<Column>
    {
        private bool ischecked;

        /// <summary>
        /// Checked
        /// </summary>
        public bool Cheked
        {
            get
            {
                return this.ischecked;
            }

            set
            {
                this.ischecked = value;
                // The notification name must match the property's spelling, "Cheked", and bindings
                // must use that spelling too.
                this.OnPropertyChanged("Cheked");
            }
        }

        /// <summary>
        /// Name
        /// </summary>
        public string Name
        {
            get;
            set;
        }


        /// <summary>
        /// CompareTo
        /// </summary>
        /// <param name="other">other</param>
        /// <returns>Compares the current object with another object of the same type.</returns>
        public int CompareTo(Column other)
        {
            return this.Name.CompareTo(other.Name);
        }
    }
}
