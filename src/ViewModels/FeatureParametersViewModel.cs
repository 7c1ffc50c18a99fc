/*
 * Backs the editing panel for one feature row of an installer database. UpdateViewModel loads a
 * FeatureMapItem into local fields and rebuilds the go-to command list, with isInitializing set so
 * that nothing runs during the load. The fields and the derived properties let the view show
 * install level, display state, favor option and advertise flags. Changes to these go back as
 * EditCellOperations on msiRow, recorded in the undo/redo history and then applied. The parent and
 * directory lists come from the current view's lookup maps, are built the first time they are
 * read, and are cached until UpdateViewModel clears them.
 */
namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using Configuration;
    using Helpers;
    using Lookup.LookupMaps;
    using Lookup.MsiStandartTables;
    using TranslationByMarkupExtension;
    using UndoRedo;
    using System.Collections.ObjectModel;

    public class FeatureParametersViewModel : INotifyPropertyChanged
    {
        public FeatureParametersViewModel()
        {
            Commands = new ObservableCollection<GoToCommandItem>();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<GoToCommandItem> Commands { get; private set; }
        /// <summary>
        /// Static, so the chosen go-to command is shared by every instance and survives switching
        /// between features; CreateCommands uses this to keep the same choice when it is still
        /// offered.
        /// </summary>
        static GoToCommandItem selectedGoToCommand;
        public GoToCommandItem SelectedGoToCommand
        {
            get { return selectedGoToCommand; }
            // Null is ignored, so the list can't clear the selection; outside initialization,
            // choosing an item also runs its command right away.
            set 
            {
                if(null == value) return;
                selectedGoToCommand = value;
                OnPropertyChanged("SelectedGoToCommand");
                if (false == isInitializing)
                {
                    selectedGoToCommand.Command.Execute(null);
                }
            }
        }        

        /// <summary>
        /// Lazy cache of directory id to full target path, reset to null on each UpdateViewModel.
        /// </summary>
        Dictionary<string, string> directoryDictionary;

        /// <summary>
        /// Lazy caches behind AppropriateParentList and AppropriateDirectoryList; null means
        /// rebuild on the next read.
        /// </summary>
        List<string> appropriateParentList;
        List<string> appropriateDirectoryList;

        /// <summary>
        /// Row that every edit targets; assigned near the end of UpdateViewModel.
        /// </summary>
        MsiRow msiRow;

        #region Universal parameters and RequiredParameters

        /// <summary>
        /// Advertised unless the FeatureDisallowAdvertise bit of attributes is set.
        /// </summary>
        public bool IsAdvertized
        {
            get
            {
                return !((this.attributes & (short)AttributesType.FeatureDisallowAdvertise) == (short)AttributesType.FeatureDisallowAdvertise);
            }
            set
            {
                // The guard means SetAdvertized only runs for a real change; setting true
                // therefore only happens while the disallow bit is set.
                if (IsAdvertized == value) return;
                SetAdvertized(value);
                OnPropertyChanged("IsAdvertized");
            }
        }
        short level;

        string identifier;
        public string Identifier
        {
            get
            {
                return this.identifier;
            }
            // Null or empty input is ignored and the old identifier stays; otherwise a selected
            // feature tree item with a different name receives the new value as its EditedName.
            set
            {
                if (string.IsNullOrEmpty(value))
                    return;
                
                this.identifier = value;

                if (CurrentView.SelectedItemInFeatureComponentTree != null && CurrentView.SelectedItemInFeatureComponentTree.TreeItemType == TreeItemType.Feature &&
                    CurrentView.SelectedItemInFeatureComponentTree.Name != this.identifier)
                {
                    CurrentView.SelectedItemInFeatureComponentTree.EditedName = this.identifier;
                }
                OnPropertyChanged("Identifier");
            }
        }
        string title;
        public string Title
        {
            get
            {
                return this.title;
            }
            set
            {
                this.title = value;
                OnPropertyChanged("Title");
            }
        }

        public short Level
        {
            get
            {
                return this.level;
            }
            set
            {
                this.level = value;
                OnPropertyChanged("Level");
            }
        }

        string parent;
        public string Parent
        {
            get
            {
                return this.parent;
            }
            set
            {
                this.parent = value;
                OnPropertyChanged("Parent");
            }
        }

        string description;
        public string Description
        {
            get
            {
                return this.description;
            }
            set
            {
                this.description = value;
                OnPropertyChanged("Description");
            }
        }

        short? display;
        public short? Display
        {
            get
            {
                return this.display;
            }
            set
            {
                this.display = value;
                OnPropertyChanged("Display");
            }
        }

        short attributes;

        

        /// <summary>
        /// Plain store for the raw bit field; unlike the favor and advertise setters, it does not
        /// write to msiRow.
        /// </summary>
        public short Attributes
        {
            get
            {
                return this.attributes;
            }
            set
            {
                this.attributes = value;
                OnPropertyChanged("Attributes");
            }
        }

        FeatureMapItem currentFeatureMapItem;
        public FeatureMapItem CurrentFeatureMapItem
        {
            get
            {
                return this.currentFeatureMapItem;
            }
            set
            {
                this.currentFeatureMapItem = value;
                OnPropertyChanged("CurrentFeatureMapItem");
            }
        }
        /// <summary>
        /// Null when no main window view model exists; most lookups below depend on it.
        /// </summary>
        public MsiViewModel CurrentView
        {
            get
            {
                if (GeneralConfig.MainWindowViewModel != null)
                    return GeneralConfig.MainWindowViewModel.CurrentView;

                return null;
            }
        }
        #endregion

        #region FavorOptions
        /// <summary>
        /// A new dictionary is built on each read so that labels follow the current translation;
        /// the setter of SelectedFavorOption looks up the key from one of these labels.
        /// </summary>
        public Dictionary<FeatureAttributes, string> FavorOptions
        {
            get
            {
                return new Dictionary<FeatureAttributes, string>()
                {
                    {FeatureAttributes.FavorLocal, ResxTranslationProvider.TranslateFromResource("FeatureParametersInstallLocally")},
                    {FeatureAttributes.FavorSource, ResxTranslationProvider.TranslateFromResource("FeatureParametersRunFromSource")},
                    {FeatureAttributes.Unset, ResxTranslationProvider.TranslateFromResource("FeatureParametersUseParentSettings")}
                };
            }
        }
        #endregion

        #region FeatureVisualStates
        /// <summary>
        /// Numbering matters: FeatureVisualStateIndex casts between these values and short.
        /// </summary>
        public enum FeatureVisualStateType
        {
            Hidden = 0,
            Collapsed = 1,
            Expanded = 2,
        }

        public Dictionary<FeatureVisualStateType, string> FeatureVisualStates
        {
            get
            {
                return new Dictionary<FeatureVisualStateType, string>()
                {
                    {FeatureVisualStateType.Hidden, ResxTranslationProvider.TranslateFromResource("FeatureParametersHidden")},
                    {FeatureVisualStateType.Collapsed, ResxTranslationProvider.TranslateFromResource("FeatureParametersCollapsed")},
                    {FeatureVisualStateType.Expanded, ResxTranslationProvider.TranslateFromResource("FeatureParametersExpanded")}
                };
            }
        }
        #endregion

        #region InstallState
        /// <summary>
        /// FeatureInstallStateIndex casts between these values and short, so the order must match
        /// the index the view binds to.
        /// </summary>
        public enum FeatureInstallStateType
        {
            AlwaysInstall = 0,
            OpionallyInstall = 1,
            HideAndDontInstall = 2,
            KeepVisibleAndDontInstall = 3,
        }

        public Dictionary<FeatureInstallStateType, string> FeatureInstallStates
        {
            get
            {
                return new Dictionary<FeatureInstallStateType, string>()
                {
                    {FeatureInstallStateType.AlwaysInstall, ResxTranslationProvider.TranslateFromResource("FeatureParametersAlwaysInstall")},
                    {FeatureInstallStateType.OpionallyInstall, ResxTranslationProvider.TranslateFromResource("FeatureParametersOptionallyInstall")},
                    {FeatureInstallStateType.HideAndDontInstall, ResxTranslationProvider.TranslateFromResource("FeatureParametersHideAndDontInstall")},
                    {FeatureInstallStateType.KeepVisibleAndDontInstall, ResxTranslationProvider.TranslateFromResource("FeatureParametersKeepVisibleAndDontInstall")}
                };
            }
        }

        /// <summary>
        /// Maps the chosen install state to a Level and writes it to the row as an undoable edit;
        /// Level itself is not assigned in this setter.
        /// </summary>
        public short FeatureInstallStateIndex
        {
            get { return (short)FeatureInstallState; }
            set
            {
                if (value == FeatureInstallStateIndex)
                    return;

                short level = this.Level;
                // Fixed levels: always install is 1, hidden is 0, and keep visible is 32767. The
                // default branch is optional install.
                switch ((FeatureInstallStateType)value)
                {
                    case FeatureInstallStateType.AlwaysInstall:
                        level = 1;
                        break;
                    case FeatureInstallStateType.HideAndDontInstall:
                        level = 0;
                        break;
                    case FeatureInstallStateType.KeepVisibleAndDontInstall:
                        level = 32767;
                        break;
                    default:
                        // Optional install takes one more than the highest level of any feature,
                        // kept in the range 2 to 32766. For example, a maximum of 3 gives 4, a
                        // maximum of 1 gives 2, and a maximum of 32766 or more gives 32766.
                        var list = this.CurrentView.Msi.LookupMaps.FeatureMap;
                        var maxFeatureLevel = list.Values.Max(x => x.FeatureLevel);
                        if (maxFeatureLevel > 1 && maxFeatureLevel < 32766)
                        {
                            level = (short)(maxFeatureLevel+1);
                        }
                        if (maxFeatureLevel <= 1)
                        {
                            level = 2;
                        }
                        else if (maxFeatureLevel >= 32766)
                        {
                            level = 32766;
                        }
                        break;
                }
                // Recorded in the history first and then applied; the edit carries both the old
                // and new level for undo.
                EditCellOperation operation = new EditCellOperation(msiRow, msiRow.Table.Columns["Level"], Level, level);
                msiRow.Table.Msi.UndoRedoHistory.Do(operation);
                operation.Do();
            }
        }

        /// <summary>
        /// Inverse of the setter's mapping: 0, 1 and 32767 are fixed states, and any other level
        /// counts as optional install.
        /// </summary>
        public FeatureInstallStateType FeatureInstallState
        {
            get
            {
                switch (Level)
                {
                    case 0:
                        return FeatureInstallStateType.HideAndDontInstall;
                    case 1:
                        return FeatureInstallStateType.AlwaysInstall;
                    case 32767:
                        return FeatureInstallStateType.KeepVisibleAndDontInstall;
                    default:
                        return FeatureInstallStateType.OpionallyInstall;
                }
            }
        }
        #endregion

        #region FeatureAttributes
        public string SelectedFavorOption
        {
            get
            {
                // FavorSource is tested before Unset, and with neither bit set the result is
                // FavorLocal.
                if ((attributes & (short)FeatureAttributes.FavorSource) == (short)FeatureAttributes.FavorSource)
                    return FavorOptions[FeatureAttributes.FavorSource];
                if ((attributes & (short)FeatureAttributes.Unset) == (short)FeatureAttributes.Unset)
                    return FavorOptions[FeatureAttributes.Unset];
                return FavorOptions[FeatureAttributes.FavorLocal];
            }
            set
            {
                // The value must be one of the FavorOptions labels, because the key is found by
                // matching text with First.
                if (SelectedFavorOption == value)
                    return;

                short newAttr = attributes;
                short attributeValueToAdd = (short)FavorOptions.First(x => x.Value == value).Key;

                // Clears whichever of the FavorSource and Unset bits are set, then adds the chosen
                // option's value. This keeps at most one favor option in the new attributes, with
                // the other bits unchanged.
                if ((attributes & (short)FeatureAttributes.FavorSource) == (short)FeatureAttributes.FavorSource)
                {
                    newAttr -= (short)FeatureAttributes.FavorSource;
                }

                if ((attributes & (short)FeatureAttributes.Unset) == (short)FeatureAttributes.Unset)
                {
                    newAttr -= (short)FeatureAttributes.Unset;
                }
                newAttr += attributeValueToAdd;

                // Old and new attributes go into one undoable edit, recorded and then applied.
                EditCellOperation operation = new EditCellOperation(msiRow, msiRow.Table.Columns["Attributes"], attributes, newAttr);
                msiRow.Table.Msi.UndoRedoHistory.Do(operation);
                operation.Do();
                OnPropertyChanged("SelectedFavorOption");
            }
        }
        #endregion

        #region FeatureVisualState
        /// <summary>
        /// Moves Display by the smallest step that gives the parity FeatureVisualState reads. The
        /// guard returns early when the state is unchanged, so Collapsed is only asked for from a
        /// hidden or odd display, and Expanded only from a hidden or even one.
        /// </summary>
        public short FeatureVisualStateIndex
        {
            get { return (short)FeatureVisualState; }
            set
            {
                if (FeatureVisualStateIndex == value)
                    return;

                FeatureVisualStateType visualState = (FeatureVisualStateType)value;
                short? newDisplay = display;

                switch (visualState)
                {
                    case FeatureVisualStateType.Hidden:
                        newDisplay = null;
                        break;
                    // An odd display drops by one to become even. For example, 5 gives 4. Null, 0
                    // and 1 go to 2 instead, because 0 would read back as Hidden.
                    case FeatureVisualStateType.Collapsed:
                        if (newDisplay == null || newDisplay == 0 || newDisplay == 1)
                            newDisplay = 2;
                        else
                            newDisplay = (short?)(newDisplay - 1);
                        break;
                    // Null goes to 1. A number rises by one: 0 gives 1 and 4 gives 5. Both results
                    // are odd, so they read as Expanded.
                    case FeatureVisualStateType.Expanded:
                        if (newDisplay == null)
                            newDisplay = 1;
                        else
                            newDisplay = (short?)(newDisplay + 1);
                        break;
                }

                // The old display, possibly null, is kept in the edit for undo.
                EditCellOperation operation = new EditCellOperation(msiRow, msiRow.Table.Columns["Display"], display, newDisplay);
                msiRow.Table.Msi.UndoRedoHistory.Do(operation);
                operation.Do();
            }
        }

        /// <summary>
        /// Null or 0 means Hidden, an odd value means Expanded, and a nonzero even value means
        /// Collapsed. For example, 3 is Expanded and 4 is Collapsed.
        /// </summary>
        public FeatureVisualStateType FeatureVisualState
        {
            get
            {
                if (display == null || display == 0)
                    return FeatureVisualStateType.Hidden;
                if (display % 2 != 0)
                    return FeatureVisualStateType.Expanded;

                return FeatureVisualStateType.Collapsed;
            }
        }
        #endregion

        /// <summary>
        /// Offers every feature id except the current feature and the features beneath it, so that
        /// choosing a parent can't create a cycle. The result is sorted and cached until
        /// UpdateViewModel clears it.
        /// </summary>
        public List<string> AppropriateParentList
        {
            get
            {
                if (appropriateParentList == null)
                {
                    if (this.CurrentView == null)
                    {
                        return null;
                    }
                    appropriateParentList = new List<string>(CurrentView.Msi.LookupMaps.FeatureMap.Keys);

                    // The path from the root feature to this one finds the same feature inside the
                    // feature tree.
                    string currentPath = FindPathForFeatureMapItem(Identifier);

                    TreeItemBase subtree = TreeItemBase.FindTreeItem(CurrentView.Msi.LookupMaps.FeatureMap.FeatureTree, currentPath);

                    // If the path matches no tree item, the cache stays null, so the next read
                    // tries again.
                    if (subtree == null)
                    {
                        appropriateParentList = null;
                        return null;
                    }

                    RemoveAllChildren(subtree, appropriateParentList);
                    appropriateParentList.Sort();
                }
                return appropriateParentList;
            }
            set
            {
                appropriateParentList = value;
                OnPropertyChanged("AppropriateParentList");
            }
        }

        public List<string> AppropriateDirectoryList
        {
            get
            {
                if (appropriateDirectoryList == null)
                {
                    if (this.CurrentView == null)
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

        /// <summary>
        /// Built once per loaded feature from DirectoryMap. Dictionary.Add throws if two items
        /// share a MapItemId.
        /// </summary>
        public Dictionary<string, string> DirectoryDictionary
        {
            get 
            {
                if (directoryDictionary == null)
                {
                    if (this.CurrentView == null) { return null; }
                    directoryDictionary = new Dictionary<string, string>();
                    foreach (var item in CurrentView.Msi.LookupMaps.DirectoryMap.Values)
                    {
                        directoryDictionary.Add(item.MapItemId, item.FullTargetPath);
                    } 
                }
                return directoryDictionary; 
            }
        }

        /// <summary>
        /// While true, setting SelectedGoToCommand only selects and does not execute.
        /// </summary>
        bool isInitializing = false;

        /// <summary>
        /// Loads a feature tree item into the panel. Identifier is set first because the FeatureMap
        /// lookup uses it, and its setter may rename the selected tree item. Caches are cleared so
        /// that lists are rebuilt for the new feature.
        /// </summary>
        public void UpdateViewModel(FeatureTreeItem item)
        {
            isInitializing = true;
            directoryDictionary = null;
                

            Identifier = item.Name;
            AppropriateParentList = null;
            AppropriateDirectoryList = null;                                    

            Commands.Clear();
            // Runs while isInitializing is true, so restoring the selected go-to command does not
            // execute it.
            CreateCommands();            

            if (CurrentView != null)
            {
                CurrentFeatureMapItem = CurrentView.Msi.LookupMaps.FeatureMap[Identifier];
            }

            // isInitializing is reset before throwing so that later selections still execute.
            if (CurrentFeatureMapItem == null)
            {
                isInitializing = false;
                throw new Exception("FeatureMapItem is not contained in FeatureMap");
            }

            Title = CurrentFeatureMapItem.FeatureTitle;
            Level = CurrentFeatureMapItem.FeatureLevel;
            Parent = CurrentFeatureMapItem.FeatureParentId;
            Description = CurrentFeatureMapItem.FeatureDescription;
            Display = CurrentFeatureMapItem.FeatureDisplayLevel;
            Attributes = CurrentFeatureMapItem.FeatureAttributes;
            // msiRow changes only after the fields are loaded; edits made from then on target the
            // new feature's row.
            msiRow = CurrentFeatureMapItem.CurrentMsiRow;

            // The derived properties read the fields just loaded but have no setters that raise
            // change notices, so they are announced here.
            OnPropertyChanged("CurrentView");
            OnPropertyChanged("DirectoryDictionary");
            OnPropertyChanged("IsAdvertized");
            OnPropertyChanged("SelectedFavorOption");
            OnPropertyChanged("FeatureVisualStateIndex");
            OnPropertyChanged("FeatureInstallStateIndex");

            isInitializing = false;
        }

        /// <summary>
        /// Walks up the Parent links and builds the backslash-joined path from the root. For
        /// example, C under B under A gives "A\B\C". An id with no map item gives an empty string.
        /// </summary>
        string FindPathForFeatureMapItem(string mapItemId)
        {
            FeatureMapItem item = CurrentView.Msi.LookupMaps.FeatureMap[mapItemId];
            if (item == null)
                return string.Empty;

            List<string> pathList = new List<string> { item.MapItemId }; ;

            while (item.Parent != null)
            {
                item = item.Parent;
                pathList.Insert(0, item.MapItemId);
            }

            return string.Join("\\", pathList);
        }

        /// <summary>
        /// Removes a tree item's name, then the name of each feature child, and recurses into each
        /// feature child's children. Non-feature children are skipped at each level. The method
        /// returns before removing anything when Children is null.
        /// </summary>
        void RemoveAllChildren(TreeItemBase treeItem, List<string> list)
        {
            if (treeItem.Children == null)
                return;
            list.Remove(treeItem.Name);
            foreach (var child in treeItem.Children)
            {
                if (child is FeatureTreeItem)
                {
                    list.Remove(child.Name);
                    foreach (TreeItemBase component in child.Children)
                    {
                        RemoveAllChildren(component, list);
                    }
                }
            }
        }

        /// <summary>
        /// Setting true adds FeatureFavorAdvertise and clears FeatureDisallowAdvertise if set.
        /// Setting false adds the disallow bit and clears FeatureFavorAdvertise and the bit with
        /// value 32 where set. The result goes to the row as one undoable edit.
        /// </summary>
        void SetAdvertized(bool isAdvertized)
        {
            short newAttr = attributes;
            if (isAdvertized)
            {
                newAttr = (short)(newAttr + (short)AttributesType.FeatureFavorAdvertise);
                if ((attributes & (short)AttributesType.FeatureDisallowAdvertise) == (short)AttributesType.FeatureDisallowAdvertise)
                {
                    newAttr = (short)(newAttr - (short)AttributesType.FeatureDisallowAdvertise);
                }
            }
            else
            {
                newAttr = (short)(newAttr + (short)AttributesType.FeatureDisallowAdvertise);

                if ((attributes & (short)AttributesType.FeatureFavorAdvertise) == (short)AttributesType.FeatureFavorAdvertise)
                {
                    newAttr = (short)(newAttr - (short)AttributesType.FeatureFavorAdvertise);
                }

                if ((attributes & 32) == 32)
                {
                    newAttr = (short)(newAttr - 32);
                }
            }

            EditCellOperation operation = new EditCellOperation(msiRow, msiRow.Table.Columns["Attributes"], attributes, newAttr);
            msiRow.Table.Msi.UndoRedoHistory.Do(operation);
            operation.Do();
        }

        /// <summary>
        /// With no subscribers, PropertyChanged is null and nothing is raised.
        /// </summary>
        void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Offers each go-to command of the current view whose CanExecute is true, in a fixed order
        /// of up to three entries.
        /// </summary>
        private void CreateCommands()
        {
            if (null == CurrentView)
            {
                return;
            }
            if (CurrentView.GoToFeatureComponentTableCommand.CanExecute(null))
            {
                this.Commands.Add(new GoToCommandItem() 
                {
                    Command = CurrentView.GoToFeatureComponentTableCommand,
                    UIText = ResxTranslationProvider.TranslateFromResource("FeatureTabGoToFeature")
                });
            }
            if (CurrentView.GoToFeatureComponentsCommand.CanExecute(null))
            {
                this.Commands.Add(new GoToCommandItem() 
                {
                    Command = CurrentView.GoToFeatureComponentsCommand,
                    UIText = ResxTranslationProvider.TranslateFromResource("FeatureTabGoToFeatureComponents")
                });
            }
            if (CurrentView.GoToConditionCommand.CanExecute(null))
            {
                this.Commands.Add(new GoToCommandItem() 
                {
                    Command = CurrentView.GoToConditionCommand,
                    UIText = ResxTranslationProvider.TranslateFromResource("FeatureTabGoToCondition")
                });
            }

            // Keeps the shared selection when its command is still listed, by rebinding to the new
            // item that holds the same command; otherwise the first command is selected. An empty
            // list leaves the selection unchanged.
            if (this.Commands.Count > 0)
            {
                if (SelectedGoToCommand == null || this.Commands.FirstOrDefault(x => x.Command == SelectedGoToCommand.Command) == null)
                {
                    SelectedGoToCommand = this.Commands[0];
                }
                else
                {
                    var selectedItem = this.Commands.FirstOrDefault(x => x.Command == SelectedGoToCommand.Command);
                    if (selectedItem != null)
                    {
                        SelectedGoToCommand = selectedItem;
                    }
                }
            }
            
        }

    }
}
