/*
 * Holds one cell of an MSI table row for editing in a tab: its column metadata, lookup lists,
 * current and old value, and row and table context. Value lives in a WPF dependency property and
 * is also announced through PropertyChanged. CanUse and ErrorText are announced only through
 * PropertyChanged. The remaining properties are plain and raise no notification when set.
 */
using System.Windows;
using System.Collections.ObjectModel;
using Tordadex.MsiEditor.Lookup;
using System;
using Tordadex.MsiEditor.Lookup.ConfigurationXmlStructure;
using System.ComponentModel;
using Tordadex.MsiEditor.SoftValidation;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
  public class CellViewModelForTabs : DependencyObject, INotifyPropertyChanged
  {
    #region Public events

    public event PropertyChangedEventHandler PropertyChanged;

    #endregion

    #region Public Dependency Properties

    /// <summary>
    /// Registered with a null default, so Value reads null until set. Only the Value setter raises
    /// PropertyChanged for it, so a direct SetValue call reaches bindings through the dependency
    /// system but not through PropertyChanged.
    /// </summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(object), typeof(CellViewModelForTabs), new UIPropertyMetadata(null));

    #endregion
    
    #region Public Properties

    public bool IsRequired { get; set; }

    public bool IsKeyColumn { get; set; }

    public int Size { get; set; }

    public Type Type { get; set; }

    public string ColumnName { get; set; }

    public bool CanUse
    {
      get { return canUse; }
      set
      {
        canUse = value;
        OnPropertyChanged("CanUse");
      }
    }

    public string ErrorText
    {
      get { return errorText; }
      set
      {
        errorText = value;
        OnPropertyChanged("ErrorText");
      }
    }

    public object Value
    {
      get
      {
        return GetValue(ValueProperty);
      }
      set
      {
        SetValue(ValueProperty, value);
        OnPropertyChanged("Value");
      }
    }

    public object OldValue { get; set; }

    public MsiXmlColumnType LookupType { get; set; }

    public ValidationColumnType SoftValidationColumnType { get; set; }

    public SpecialLookupType SpecialLookupType { get; set; }

    public ObservableCollection<SpecialLookupCollectionItem> SpecialLookup { get; set; }

    public ObservableCollection<string> Lookup { get; set; }

    public ObservableCollection<MaskedAttributeCollectionItem> MaskedAttributes { get; set; }

    public ObservableCollection<NewRowViewModel> NewRowViewModels { get; set; }

    public MsiTable Table { get; set; }

    public MsiRow CurrentRow { get; set; }

    #endregion

    #region Private fields

    private string errorText;
    private bool canUse;
    #endregion

    #region Protected methods

    protected virtual void OnPropertyChanged(string propertyName)
    {
      // Looks the name up among the object's component properties and throws for an unknown one,
      // so a misspelled name in a setter fails at the first change instead of notifying nobody.
      if (TypeDescriptor.GetProperties(this)[propertyName] == null)
        throw new Exception("Invalid property name: " + propertyName);

      // Copying the delegate to a local first means a handler removed between the null check and
      // the call cannot cause a null invocation.
      PropertyChangedEventHandler handler = PropertyChanged;
      if (handler != null)
      {
        PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
        handler(this, e);
      }
    }

    #endregion
  }
}
