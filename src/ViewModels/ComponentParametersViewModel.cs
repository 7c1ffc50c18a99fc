/*
 * Edits one Component row of the open MSI package: its identifier, key path, attribute flags shown
 * as check boxes, and ComponentId GUID, plus a list of go-to navigation commands. UpdateViewModel
 * loads everything from the component's ComponentMap entry while isInitializing is set, and clears
 * the cached lookup lists so their getters rebuild them from CurrentView's lookup maps. After
 * loading, each check box setter adds or removes one flag in Attributes and writes the number back
 * to the Attributes cell. The KeyPath setter records an undoable cell edit, grouped with an
 * Attributes edit when the new key path's kind changes the registry or ODBC flags. CurrentView is
 * read from the global main window view model on every access.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using Tordadex.MsiEditor.Lookup.LookupMaps;
using Tordadex.MsiEditor.Lookup.MsiStandartTables;
using Tordadex.MsiEditor.UndoRedo;
using Tordadex.MsiEditor.Wpf.Commands;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Wpf.Helpers;
using Tordadex.MsiEditor.Lookup;
using System.Collections.ObjectModel;
using TranslationByMarkupExtension;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
  public class ComponentParametersViewModel : INotifyPropertyChanged
  {
    #region Public events
    
    public event PropertyChangedEventHandler PropertyChanged;
    
    #endregion

    #region Constructors
    public ComponentParametersViewModel()
    {
      Commands = new ObservableCollection<GoToCommandItem>();
    }
    #endregion

    #region Public properties

    public ObservableCollection<GoToCommandItem> Commands { get; private set; }

    public GoToCommandItem SelectedGoToCommand
    {
      get { return selectedGoToCommand; }
      // A null value is ignored, so a binding that clears its selection leaves the previous
      // command selected.
      set
      {
        if (value == null)
          return;

        selectedGoToCommand = value;
        OnPropertyChanged("SelectedGoToCommand");

        // During UpdateViewModel, CreateCommands picks a default entry through this setter; the
        // flag keeps that programmatic choice from running the command.
        if (!isInitializing)
          selectedGoToCommand.Command.Execute(null);
      }
    }

    public ICommand GenerateNewGuidCommand
    {
      // Each read builds a new Command wrapper; the handler acts on whatever component Identifier
      // names at the time it runs.
      get { return new Command(GenerateNewGuid); }
    }

    public ICommand ClearGenerateGuidCommand
    {
      get { return new Command(ClearGenerateGuid); }
    }

    public string Identifier
    {
      get { return identifier; }
      set
      {
        // Null or empty input is dropped and the previous identifier is kept.
        if (String.IsNullOrEmpty(value))
          return;

        identifier = value;
        // Only a Component node whose name differs gets EditedName, so reloading the component it
        // already shows leaves the tree untouched.
        if (CurrentView.SelectedItemInFeatureComponentTree != null && CurrentView.SelectedItemInFeatureComponentTree.TreeItemType == TreeItemType.Component && CurrentView.SelectedItemInFeatureComponentTree.Name != identifier)
        {
          CurrentView.SelectedItemInFeatureComponentTree.EditedName = identifier;
        }

        OnPropertyChanged("Identifier");
        OnPropertyChanged("GuidParameter");
      }
    }

    public string KeyPath
    {
      get { return keyPath; }
      set
      {
        // The equality check keeps an unchanged value from recording an undo step; SetCheckBoxes
        // writes the keyPath field directly, so loading never records one either.
        if (keyPath == value)
          return; 

        keyPath = value;
        // Runs before the notification, so the table cell and Attributes are already updated when
        // bindings re-read.
        CreateOperation();

        OnPropertyChanged("KeyPath");
      }
    }

    public MsiViewModel CurrentView
    {
      get 
      {
        // Returns null when no main window view model exists; most members here dereference the
        // result without a check.
        if (GeneralConfig.MainWindowViewModel != null)
          return GeneralConfig.MainWindowViewModel.CurrentView;
        return null;
      }
    }

    public List<string> AppropriateDirectoryList
    {
      get
      {
        // Built lazily from the DirectoryMap keys in sorted order. While CurrentView is null,
        // nothing is cached, so a later read tries again. UpdateViewModel assigns null to force a
        // rebuild.
        if (appropriateDirectoryList == null)
        {
          if (CurrentView == null)
            return null;
          appropriateDirectoryList = new List<string>(CurrentView.Msi.LookupMaps.DirectoryMap.Keys);
          appropriateDirectoryList.Sort();
        }
        return appropriateDirectoryList;
      }
      set
      {
        appropriateDirectoryList = value;
        OnPropertyChanged("AppropriateDirectoryList");
      }
    }

    public Dictionary<string, string> KeyPathesCollection
    {
      get 
      {
        return keyPathesCollection;
      }
    }

    public List<string> KeyPathesList
    {
      get 
      {
        // A null dictionary triggers FillKeyPathsDictionary, which also replaces keyPathesList as
        // a side effect. When the lookup yields no entries, the dictionary stays null and
        // keyPathesList is left as it was.
        if (keyPathesCollection == null)
        {
          keyPathesCollection = FillKeyPathsDictionary();
        }
        return keyPathesList; 
      }
      set
      {
        keyPathesList = value;
        OnPropertyChanged("KeyPathesList");
      }
    }
    
    public Dictionary<string, string> DirectoryDictionary
    {
      get 
      {
        // Maps each directory id to its full target path; Add throws if two DirectoryPath values
        // share a MapItemId. UpdateViewModel resets it to null so the next read rebuilds it.
        if (directoryDictionary == null)
        {
          if (CurrentView == null)
            return null;
          directoryDictionary = new Dictionary<string, string>();
          foreach (DirectoryPath directoryPath in CurrentView.Msi.LookupMaps.DirectoryMap.Values)
            directoryDictionary.Add(directoryPath.MapItemId, directoryPath.FullTargetPath);
        }

        return directoryDictionary; 
      }
    }

    public ComponentMapItem CurrentComponentMapItem
    {
      get { return currentComponentMapItem; }
      set
      {
        currentComponentMapItem = value;
        OnPropertyChanged("CurrentComponentMapItem");
      }
    }

    /// <summary>
    /// The Component row's Attributes bit field. It is loaded by SetCheckBoxes and changed by
    /// EditAttribute and SetKeyPathAttribute through addition and subtraction guarded by bit tests.
    /// </summary>
    public int Attributes { get; set; }

    public bool IsRunFromSourceOnly
    {
      get { return isRunFromSourceOnly; }
      set
      {
        // The early return matters because EditAttribute adds or subtracts instead of setting
        // bits. Starting from Attributes 0, checking a box adds its flag once; checking it again
        // returns here instead of adding the flag a second time. The same holds for every check
        // box below.
        if (isRunFromSourceOnly == value)
          return;
        
        isRunFromSourceOnly = value;
        EditAttribute(isRunFromSourceOnly, ComponentAttributes.SourceOnly);
        OnPropertyChanged("IsRunFromSourceOnly");
      }
    }

    public bool IsOptional
    {
      get { return isOptional; }
      set
      {
        if (isOptional == value)
          return;
        
        isOptional = value;
        EditAttribute(isOptional, ComponentAttributes.Optional);
        OnPropertyChanged("IsOptional");
      }
    }

    public bool IsTransitive
    {
      get { return isTransitive; }
      set
      {
        if (isTransitive == value)
          return;
        
        isTransitive = value;
        EditAttribute(isTransitive, ComponentAttributes.Transitive);
        OnPropertyChanged("IsTransitive");
      }
    }

    public bool IsNeverOverwrite
    {
      get { return isNeverOverwrite; }
      set
      {
        if (isNeverOverwrite == value)
          return;
        
        isNeverOverwrite = value;
        EditAttribute(isNeverOverwrite, ComponentAttributes.NeverOverwrite);
        OnPropertyChanged("IsNeverOverwrite");
      }
    }

    public bool IsSharedDllReferenceCount
    {
      get { return isSharedDllReferenceCount; }
      set
      {
        if (isSharedDllReferenceCount == value)
          return;

        isSharedDllReferenceCount = value;
        EditAttribute(isSharedDllReferenceCount, ComponentAttributes.SharedDllReferenceCount);
        OnPropertyChanged("IsSharedDllReferenceCount");
      }
    }

    public bool Is64BitComponent
    {
      get { return is64BitComponent; }
      set
      {
        if (is64BitComponent == value)
          return;
        
        is64BitComponent = value;
        EditAttribute(is64BitComponent, ComponentAttributes.TestedBinaryFor64BitApp);
        OnPropertyChanged("Is64BitComponent");
      }
    }

    public bool IsPermanent
    {
      get { return isPermanent; }
      set
      {
        if (isPermanent == value)
          return;
        
        isPermanent = value;
        EditAttribute(isPermanent, ComponentAttributes.Permanent);
        OnPropertyChanged("IsPermanent");
      }
    }

    public bool IsDisableRegistryReflection
    {
      get { return isDisableRegistryReflection; }
      set
      {
        if (isDisableRegistryReflection == value)
          return;
        
        isDisableRegistryReflection = value;
        EditAttribute(isDisableRegistryReflection, ComponentAttributes.Disable64BitRedirection);
        OnPropertyChanged("IsDisableRegistryReflection");
      }
    }

    public bool IsUninstallOnSupersedence
    {
      get { return isUninstallOnSupersedence; }
      set
      {
        if (isUninstallOnSupersedence == value)
          return;
        
        isUninstallOnSupersedence = value;
        EditAttribute(isUninstallOnSupersedence, ComponentAttributes.UninstallAfterRemove);
        OnPropertyChanged("IsUninstallOnSupersedence");
      }
    }

    public bool IsSharedAmongstPackages
    {
      get { return isSharedAmongstPackages; }
      set
      {
        if (isSharedAmongstPackages == value)
          return;
        
        isSharedAmongstPackages = value;
        EditAttribute(isSharedAmongstPackages, ComponentAttributes.SharePermanent);
        OnPropertyChanged("IsSharedAmongstPackages");
      }
    }

    #endregion

    #region Public methods
    public void UpdateViewModel(ComponentTreeItem item)
    {
      // Set first so the command selection made by CreateCommands does not execute, and cleared on
      // both the normal and the failing exit.
      isInitializing = true;
      // Clearing the caches before anything notifies means each lookup getter rebuilds from the
      // new component's package.
      directoryDictionary = null;
      // Goes through the property, so an empty name keeps the old identifier and a renamed
      // component node gets EditedName.
      Identifier = item.Name;
      AppropriateDirectoryList = null;
      keyPathesCollection = null;
      Commands.Clear();
      CreateCommands();

      if (CurrentView != null)
        CurrentComponentMapItem = CurrentView.Msi.LookupMaps.ComponentMap[Identifier];

      // A missing map entry throws after clearing isInitializing, so a later selection change
      // still runs its command.
      if (CurrentComponentMapItem == null)
      {
        isInitializing = false;
        throw new Exception("ComponentMapItem is not contained in ComponentMap");
      }

      // SetCheckBoxes fills the backing fields directly so no EditAttribute write happens while
      // loading; UpdateAllCheckBoxes then announces them all.
      SetCheckBoxes();
      UpdateAllCheckBoxes();

      // These notifications come last so bindings re-read the lazy lists only after their caches
      // were cleared and the map item was set.
      OnPropertyChanged("CurrentView");
      OnPropertyChanged("DirectoryDictionary");
      OnPropertyChanged("KeyPathesList");
      OnPropertyChanged("KeyPath");

      isInitializing = false;
    }
    #endregion

    #region Private methods
    private void SetCheckBoxes()
    {
      keyPath = CurrentComponentMapItem.KeyPath;

      Attributes = CurrentComponentMapItem.ComponentAttributeId;
      // Each flag is decoded by masking and comparing with the flag itself. For example, if the
      // stored value is Optional plus Transitive, only isOptional and isTransitive come out true.
      isRunFromSourceOnly = (Attributes & (int)ComponentAttributes.SourceOnly) == (int)ComponentAttributes.SourceOnly;
      isOptional = (Attributes & (int)ComponentAttributes.Optional) == (int)ComponentAttributes.Optional;
      isTransitive = (Attributes & (int)ComponentAttributes.Transitive) == (int)ComponentAttributes.Transitive;
      isNeverOverwrite = (Attributes & (int)ComponentAttributes.NeverOverwrite) == (int)ComponentAttributes.NeverOverwrite;
      isSharedDllReferenceCount = (Attributes & (int)ComponentAttributes.SharedDllReferenceCount) == (int)ComponentAttributes.SharedDllReferenceCount;
      is64BitComponent = (Attributes & (int)ComponentAttributes.TestedBinaryFor64BitApp) == (int)ComponentAttributes.TestedBinaryFor64BitApp;
      isPermanent = (Attributes & (int)ComponentAttributes.Permanent) == (int)ComponentAttributes.Permanent;
      isDisableRegistryReflection = (Attributes & (int)ComponentAttributes.Disable64BitRedirection) == (int)ComponentAttributes.Disable64BitRedirection;
      isUninstallOnSupersedence = (Attributes & (int)ComponentAttributes.UninstallAfterRemove) == (int)ComponentAttributes.UninstallAfterRemove;
      isSharedAmongstPackages = (Attributes & (int)ComponentAttributes.SharePermanent) == (int)ComponentAttributes.SharePermanent;
    }

    private void CreateCommands()
    {
      if (CurrentView == null)
        return;

      // A command is added only if it can execute right now, so the list can be empty.
      if (CurrentView.GoToFeatureComponentTableCommand.CanExecute(null))
        Commands.Add(new GoToCommandItem() { Command = CurrentView.GoToFeatureComponentTableCommand, UIText = ResxTranslationProvider.TranslateFromResource("FeatureTabGoToComponent") });

      if (CurrentView.GoToFeatureComponentsCommand.CanExecute(null))
        Commands.Add(new GoToCommandItem() { Command = CurrentView.GoToFeatureComponentsCommand, UIText = ResxTranslationProvider.TranslateFromResource("FeatureTabGoToFeatureComponents") });

      // The previous selection is matched by its Command reference. When it is absent from the new
      // list, or nothing was selected, the first entry is chosen.
      if (Commands.Count > 0 && (SelectedGoToCommand == null || Commands.FirstOrDefault(x => x.Command == SelectedGoToCommand.Command) == null))
        SelectedGoToCommand = Commands[0];
      else
      {
        // Re-selecting the matching item swaps the stale item for the instance now held in
        // Commands, so the selection is one of the listed objects.
        var sel = Commands.FirstOrDefault(x => x.Command == SelectedGoToCommand.Command);
        if (sel != null)
          SelectedGoToCommand = sel;
      }
    }

    private void UpdateAllCheckBoxes()
    {
      OnPropertyChanged("IsRunFromSourceOnly");
      OnPropertyChanged("IsOptional");
      OnPropertyChanged("IsTransitive");
      OnPropertyChanged("IsNeverOverwrite");
      OnPropertyChanged("IsSharedDllReferenceCount");
      OnPropertyChanged("Is64BitComponent");
      OnPropertyChanged("IsPermanent");
      OnPropertyChanged("IsDisableRegistryReflection");
      OnPropertyChanged("IsUninstallOnSupersedence");
      OnPropertyChanged("IsSharedAmongstPackages");
    }

    private void CreateOperation()
    {
      // Called first because CheckKeyPath may change Attributes in place, and the grouped edit
      // below needs the new number.
      bool editAttribute = CheckKeyPath();

      // The keyPath field has already changed but the cell has not, so this reads the previous key
      // path for the undo record.
      string oldValue = Helper.GetCellText(CurrentView, MsiStandardTables.Component.ToString(), Identifier, "KeyPath");
      EditCellOperation editCellOperation = new EditCellOperation(CurrentComponentMapItem.CurrentMsiRow, CurrentComponentMapItem.CurrentMsiRow.Table.Columns["KeyPath"], oldValue, KeyPath);
      if (editAttribute)
      {
        oldValue = Helper.GetCellText(CurrentView, MsiStandardTables.Component.ToString(), Identifier, "Attributes");
        EditCellOperation editCellOperation1 = new EditCellOperation(CurrentComponentMapItem.CurrentMsiRow, CurrentComponentMapItem.CurrentMsiRow.Table.Columns["Attributes"], oldValue, Attributes);
        // Both edits go into one group so that a single undo restores the key path and the
        // attributes together.
        GroupOperation groupOperation = new GroupOperation(
          new List<BaseUndoRedo>() { editCellOperation, editCellOperation1 }, CurrentView.Msi, 
          "Change KeyPath with corresponding attribte changing",
          MsiStandardTables.Component.ToString(), 
          new List<string> { String.Format("Change KeyPath from '{0}' to '{1}'", editCellOperation.OldValue, editCellOperation.NewValue), String.Format("Change Attribute from '{0}' to '{1}'", editCellOperation1.OldValue, editCellOperation1.NewValue) });          
        // The operation is recorded in the Component table's history and then applied.
        CurrentView.Msi.Tables[MsiStandardTables.Component.ToString()].UndoRedoHistory.Do(groupOperation);
        groupOperation.Do();
      }
      else
      {
        CurrentView.Msi.Tables[MsiStandardTables.Component.ToString()].UndoRedoHistory.Do(editCellOperation);
        editCellOperation.Do();
      }
    }

    private bool CheckKeyPath()
    {
      // Until the lookup maps are loaded, Attributes is left alone and only the key path is
      // edited.
      if (!CurrentView.LookupMaps.IsLoaded)
        return false;

      // The first map containing the key wins, checked as ODBC data source, then registry, then
      // file. A key found in both the registry and file maps is treated as registry.
      if (CurrentView.LookupMaps.OdbcDataSourceMap.ContainsKey(KeyPath))
        return SetKeyPathAttribute(ComponentAttributes.ODBCDataSource);
      if (CurrentView.LookupMaps.RegistryMap.ContainsKey(KeyPath))
        return SetKeyPathAttribute(ComponentAttributes.Registry);
      if (CurrentView.LookupMaps.FileMap.ContainsKey(KeyPath))
        return SetKeyPathAttribute(ComponentAttributes.File);
      return false;
    }

    /// <summary>
    /// Brings the source flags in line with the key path's kind: Registry sets Registry and clears
    /// ODBCDataSource, File clears both, and ODBCDataSource sets itself and clears Registry. It
    /// returns true only if Attributes changed. For example, if Registry is set and the key path
    /// becomes a file, Registry is subtracted and true leads to a grouped edit.
    /// </summary>
    private bool SetKeyPathAttribute(ComponentAttributes currentAttribute)
    {
      bool editAttribute = false;
      switch (currentAttribute)
      {
        case ComponentAttributes.Registry:
          if ((Attributes & (int)ComponentAttributes.Registry) != (int)ComponentAttributes.Registry)
          {
            Attributes += (int)ComponentAttributes.Registry;
            editAttribute = true;
          }

          if ((Attributes & (int)ComponentAttributes.ODBCDataSource) == (int)ComponentAttributes.ODBCDataSource)
          {
            Attributes -= (int)ComponentAttributes.ODBCDataSource;
            editAttribute = true;
          }
          break;

        case ComponentAttributes.File:
          if ((Attributes & (int)ComponentAttributes.Registry) == (int)ComponentAttributes.Registry)
          {
            Attributes -= (int)ComponentAttributes.Registry;
            editAttribute = true;
          }
          if ((Attributes & (int)ComponentAttributes.ODBCDataSource) == (int)ComponentAttributes.ODBCDataSource)
          {
            Attributes -= (int)ComponentAttributes.ODBCDataSource;
            editAttribute = true;
          }
          break;

        case ComponentAttributes.ODBCDataSource:
          if ((Attributes & (int)ComponentAttributes.ODBCDataSource) != (int)ComponentAttributes.ODBCDataSource)
          {
            Attributes += (int)ComponentAttributes.ODBCDataSource;
            editAttribute = true;
          }
          if ((Attributes & (int)ComponentAttributes.Registry) == (int)ComponentAttributes.Registry)
          {
            Attributes -= (int)ComponentAttributes.Registry;
            editAttribute = true;
          }
          break;
      
      }
      return editAttribute;
    }
        
    /// <summary>
    /// Maps each key path candidate's text to its info field from the special lookup storage for
    /// Component.KeyPath; Add throws on repeated text. It returns null when there are no
    /// candidates, and fills keyPathesList only when it returns a dictionary.
    /// </summary>
    private Dictionary<string, string> FillKeyPathsDictionary()
    {
      var resultKeyPathDictionary = new Dictionary<string, string>();
      if (CurrentView != null)
      {
        var resultObservableCollection = CurrentView.Msi.LookupHelper.SpecialLookupStorage[MsiStandardTables.Component.ToString(), "KeyPath"];
        if (resultObservableCollection != null)
          foreach (var currentItem in resultObservableCollection)
          {
            resultKeyPathDictionary.Add(currentItem.Text, currentItem.InfoField);
          }
      }
      if (resultKeyPathDictionary.Count == 0)
        return null;

      keyPathesList = new List<string>(resultKeyPathDictionary.Keys);

      return resultKeyPathDictionary;
    }
        
    private void OnPropertyChanged(string propertyName)
    {
      if (PropertyChanged != null)
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }

    private void GenerateNewGuid(object param)
    {
      GenerateNewGuidForCurrentComponent();
    }

    private void ClearGenerateGuid(object param)
    {
      bool isClear;
      // The parameter's text must parse as a boolean: true clears ComponentId, false generates a
      // new GUID, and any other text does nothing.
      if (!Boolean.TryParse(param.ToString(), out isClear))
        return;

      if (isClear)
        ClearExistedGuidForCurrentElement();
      else
        GenerateNewGuidForCurrentComponent();
    }

    private void GenerateNewGuidForCurrentComponent()
    {
      // The GUID is written in uppercase hyphenated form wrapped in braces.
      Helper.SetCellText(CurrentView, MsiStandardTables.Component.ToString(), Identifier, "ComponentId", "{" + Guid.NewGuid().ToString().ToUpper() + "}");
    }

    private void ClearExistedGuidForCurrentElement()
    {
      Helper.SetCellText(CurrentView, MsiStandardTables.Component.ToString(), Identifier, "ComponentId", String.Empty);
    }

    private void EditAttribute(bool isPlus, ComponentAttributes currentValue)
    {
      switch (currentValue)
      {
        // Optional and SourceOnly exclude each other: setting one clears the other's bit if
        // present, and its box with it.
        case ComponentAttributes.Optional:
          if (isPlus)
          {
            Attributes += (int) ComponentAttributes.Optional;
            if ((Attributes & (int) (ComponentAttributes.SourceOnly)) == (int) ComponentAttributes.SourceOnly)
            {
              Attributes -= (int) (ComponentAttributes.SourceOnly);
              // Writes the backing field rather than the property, so the SourceOnly setter does
              // not run EditAttribute and subtract the bit a second time.
              isRunFromSourceOnly = false;
              OnPropertyChanged("IsRunFromSourceOnly");
            }
          }
          else
            Attributes -= (int) ComponentAttributes.Optional;
          break;
        case ComponentAttributes.SourceOnly:
          if (isPlus)
          {
            Attributes += (int) ComponentAttributes.SourceOnly;
            if ((Attributes & (int) ComponentAttributes.Optional) == (int) ComponentAttributes.Optional)
            {
              Attributes -= (int) ComponentAttributes.Optional;
              isOptional = false;
              OnPropertyChanged("IsOptional");
            }
          }
          else
            Attributes -= (int) ComponentAttributes.SourceOnly;
          break;
        default:
          // Other flags rely on their setters' change check, so a flag is added only when absent
          // and subtracted only when present.
          if (isPlus)
            Attributes += (int) currentValue;
          else
            Attributes -= (int) currentValue;
          break;
      }

    // The invariant culture keeps the number free of culture-specific formatting when it is stored
    // in the cell.
    Helper.SetCellText(CurrentView, "Component", Identifier, "Attributes", Attributes.ToString(CultureInfo.InvariantCulture));
    }
    #endregion

    #region Private fields
    /// <summary>
    /// Static, so the chosen go-to command is shared by every instance and survives reloads;
    /// CreateCommands relies on it to keep the user's choice.
    /// </summary>
    private static GoToCommandItem selectedGoToCommand;
    
    private string identifier;
    private string keyPath;
    /// <summary>
    /// True only while UpdateViewModel runs.
    /// </summary>
    private bool isInitializing;

    private List<string> appropriateDirectoryList; 
    /// <summary>
    /// Starts as an empty dictionary rather than null, so KeyPathesList builds nothing until
    /// UpdateViewModel resets it.
    /// </summary>
    private Dictionary<string, string> keyPathesCollection = new Dictionary<string, string>();
    private List<string> keyPathesList = new List<string>();
    private Dictionary<string, string> directoryDictionary;

    private ComponentMapItem currentComponentMapItem;

    private bool isRunFromSourceOnly;
    private bool isTransitive;
    private bool isOptional;
    private bool isNeverOverwrite;
    private bool isSharedDllReferenceCount;
    private bool is64BitComponent;
    private bool isPermanent;
    private bool isDisableRegistryReflection;
    private bool isUninstallOnSupersedence;
    private bool isSharedAmongstPackages;
    #endregion
  }
}
