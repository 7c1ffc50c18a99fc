using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Tordadex.MsiEditor.Lookup;
using Tordadex.MsiEditor.SoftValidation;
using System.Windows;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    /// <summary>
    /// MSI Table New ROw for using in UI.
    /// </summary>
    public class NewRowViewModel : DependencyObject, INotifyPropertyChanged
    {
        /// <summary>
        /// Value is stored as a dependency property so it can be a binding target. It has a null
        /// default and no change callback.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(object), typeof(NewRowViewModel), new UIPropertyMetadata(null, null));
        private string errorText;

        private bool canUse;

        /// <summary>
        /// Boolean.Required field
        /// </summary>
        public bool IsRequired
        {
            get;
            set;
        }

        /// <summary>
        /// Is Key Column
        /// </summary>
        public bool IsKeyColumn
        {
            get;
            set;
        }

        /// <summary>
        /// Column size
        /// </summary>
        public int Size
        {
            get;
            set;
        }

        /// <summary>
        /// Column type
        /// </summary>
        public Type Type
        {
            get;
            set;
        }

        /// <summary>
        /// Column Name
        /// </summary>
        public string ColumnName
        {
            get;
            set;
        }

        /// <summary>
        /// Column using available
        /// </summary>
        public bool CanUse
        {
            get
            {
                return this.canUse;
            }

            set
            {
                this.canUse = value;
                this.OnPropertyChanged("CanUse");
            }
        }

        /// <summary>
        /// error text
        /// </summary>
        public string ErrorText
        {
            get
            {
                return this.errorText;
            }

            set
            {
                this.errorText = value;
                this.OnPropertyChanged("ErrorText");
            }
        }

        /// <summary>
        /// field value
        /// </summary>
        public object Value
        {
            get
            {
                return GetValue(ValueProperty);
            }

            set
            {
                SetValue(ValueProperty, value);
                // The CLR setter raises PropertyChanged as well. A binding that writes through
                // SetValue directly bypasses this setter, so no PropertyChanged event is raised
                // then.
                OnPropertyChanged("Value");
            }
        }   
        /// <summary>
        /// Lookup type
        /// </summary>
        public ConfigurationXmlStructure.MsiXmlColumnType LookupType
        { get; set; }

        /// <summary>
        /// Type of soft validation column
        /// </summary>
        public ValidationColumnType SoftValidationColumnType
        { get; set; }

        /// <summary>
        /// Special Lookup Type
        /// </summary>
        public SpecialLookupType SpecialLookupType 
        { get; set; }

        /// <summary>
        /// Special Lookup
        /// </summary> 
        public ObservableCollection<SpecialLookupCollectionItem> SpecialLookup
        {
            get;
            set;
        }

        /// <summary>
        /// Simple Lookup
        /// </summary> 
        public ObservableCollection<string> Lookup
        {
            get;
            set;
        }

        /// <summary>
        /// Masked Attributes 
        /// </summary> 
        public ObservableCollection<MaskedAttributeCollectionItem> MaskedAttributes
        {
            get;
            set;
        }

        /// <summary>
        /// New row for view/edit.
        /// </summary>
        public ObservableCollection<NewRowViewModel> NewRowViewModels { get; set; }

        /// <summary>
        /// MSI Table
        /// </summary>
        public MsiTable Table { get; set; }

        /// <summary>
        /// NotifyProperty Changed event
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
           // Every notification is checked by reflecting over this instance's properties. A name
           // that does not match a public property throws instead of being raised.
           if (TypeDescriptor.GetProperties(this)[propertyName] == null) 
            {
                throw new Exception("Invalid property name: " + propertyName);
            }

            // Copying the handler to a local means a subscriber removed between the null check and
            // the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }


        /// <summary>
        /// Initializes a new instance of the NewRowViewModel class.
        /// </summary>
        public NewRowViewModel()
        {
        }
    }
}
