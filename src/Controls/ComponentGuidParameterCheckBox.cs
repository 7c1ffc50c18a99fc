using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Tordadex.MsiEditor.Lookup;
using Tordadex.MsiEditor.Wpf.Helpers;
using Tordadex.MsiEditor.Wpf.ViewModels;

namespace Tordadex.MsiEditor.Wpf.Controls
{
  /// <summary>
  /// Represents a check-box control that allows to set component guid parameter selecting check-box.  
  /// </summary>
  public class ComponentGuidParameterCheckBox : CheckBox
  {
    /// <summary>
    /// The MSI view model dependency property.
    /// </summary>
    public static readonly DependencyProperty MsiViewModelProperty =
      DependencyProperty.Register("MsiViewModel", typeof (MsiViewModel), typeof (ComponentGuidParameterCheckBox), new PropertyMetadata(PropertyChangedCallback));

    /// <summary>
    /// The keys values property. In this example, it represents "\{ComponentDescription}|\{Key}" value.  
    /// Key is an ItemSet key, e.g. "{6B41B3EF-7315-6D0A-8F9F-812AC5ECC681}_ComponentLanguage@DotNet11"
    /// </summary>
    public static readonly DependencyProperty KeysValuesProperty =
      DependencyProperty.Register("KeysValues", typeof(string), typeof(ComponentGuidParameterCheckBox), new PropertyMetadata(PropertyChangedCallback));

    /// <summary>
    /// At construction the control has no parent yet, so this lookup cannot see resources of the
    /// containing window. Without "ResourceDictionaryGen" holding "CheckBoxStyle" the default style
    /// stays.
    /// </summary>
    public ComponentGuidParameterCheckBox()
    {
      var res = this.TryFindResource("ResourceDictionaryGen") as ResourceDictionary;
      if (res == null || !res.Contains("CheckBoxStyle"))
        return;

      this.Style = res["CheckBoxStyle"] as Style;
    }

    public MsiViewModel MsiViewModel
    {
      get { return (MsiViewModel) GetValue(MsiViewModelProperty); }
      set { SetValue(MsiViewModelProperty, value); }
    }

    public string KeysValues
    {
      get { return (string)GetValue(KeysValuesProperty); }
      set { SetValue(KeysValuesProperty, value);}
    }

    /// <summary>
    /// One callback serves both properties, told apart by name. Each MsiViewModel assignment
    /// moves the MsiChanged subscription from the old model to the new one. The check state is
    /// recomputed once both are set, whichever of KeysValues and MsiViewModel comes first.
    /// </summary>
    private static void PropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
    {
      if (!(dependencyObject is ComponentGuidParameterCheckBox))
        return;

      var contl = dependencyObject as ComponentGuidParameterCheckBox;      
      if (dependencyPropertyChangedEventArgs.Property.Name == "MsiViewModel")
      {        
        var oldModel = dependencyPropertyChangedEventArgs.OldValue as MsiViewModel;
        if (oldModel != null && oldModel.Msi != null)
          oldModel.Msi.MsiChanged -= contl.OnMsiChanged;
        contl.SubscribeToTableChange();
      }

      if ((dependencyPropertyChangedEventArgs.Property.Name == "KeysValues" || contl.KeysValues != null) && contl.MsiViewModel != null)
      {        
        contl.ChangeIsSelectedInThread(MsiStandartTables.MsiStandardTables.Component.ToString(), contl.KeysValues, MsiChangeType.Change);
      }
    }
    
    /// <summary>
    /// A deleted row or table unchecks without any lookup. Otherwise the box is checked when the
    /// ComponentId cell of the Component row keyed by KeysValues is null or empty, so checked
    /// means the component has no identifier.
    /// </summary>
    private void ChangeIsSelected(MsiChangeType changeType)
    {      
      if (changeType == MsiChangeType.RowDelete || changeType == MsiChangeType.TableDelete)
      {
        IsChecked = false;
        return;
      }

      var uncheck = Helper.GetCellText(MsiViewModel, MsiStandartTables.MsiStandardTables.Component.ToString(), KeysValues, "ComponentId");
      IsChecked = string.IsNullOrEmpty(uncheck);
    }

    private void SubscribeToTableChange()
    {
      if (MsiViewModel != null && MsiViewModel.Msi != null)
        MsiViewModel.Msi.MsiChanged += OnMsiChanged;
    }

    /// <summary>
    /// MsiChanged may be raised off the UI thread, so every IsChecked change is dispatched.
    /// TableDelete clears the box whatever the table. Changes without a table or row are ignored.
    /// </summary>
    private void OnMsiChanged(MsiTable table, MsiRow row, MsiColumn column, MsiChangeType changeType)
    {
      if (changeType == MsiChangeType.TableDelete)
      {
        DispatcherHelper.CheckBeginInvokeOnUI(() => ChangeIsSelected(changeType));
        return;
      }   

      if (table == null || row == null)
        return;

      ChangeIsSelectedInThread(table.TableName, row.GetDictionaryKey(), changeType);
    }

    /// <summary>
    /// The filter runs inside the dispatched action, so KeysValues is read on the UI thread when
    /// the action runs. Only Component rows whose dictionary key equals KeysValues exactly are
    /// handled.
    /// </summary>
    private void ChangeIsSelectedInThread(string tableName, string keysValue, MsiChangeType changeType)
    {
      DispatcherHelper.CheckBeginInvokeOnUI(() =>
      {        
        if (tableName == MsiStandartTables.MsiStandardTables.Component.ToString() && KeysValues == keysValue)
        {
          ChangeIsSelected(changeType);
        }
      });
    }
  }
}
