/*
 * Wraps one loaded Msi document for the WPF editor and is built only through RefreshMsi, because
 * the constructor is private. The constructor subscribes to the document's change, status,
 * validation, selection and lookup-map events, then calls Reload. Reload creates TablesTab, adds a
 * placeholder entry to Operations and hooks the undo/redo history so Operations mirrors it. Map
 * and tree updates arrive from Msi events on any thread and are handed to the UI dispatcher before
 * the bound collections are replaced. Row edits are wrapped in AddRowOperation or GroupOperation,
 * recorded in a table's UndoRedoHistory and then applied with Do. Summary-information fields are
 * copied in and written back under an isSummaryInfoLoaded gate, so loading them is not recorded as
 * an edit.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using Tordadex.MsiEditor.Extensions;
using Tordadex.MsiEditor.Helpers;
using Tordadex.MsiEditor.Lookup;
using Tordadex.MsiEditor.Lookup.LookupMaps;
using Tordadex.MsiEditor.Lookup.LookupMaps.Interfaces;
using Tordadex.MsiEditor.Lookup.MsiStandartTables;
using Tordadex.MsiEditor.Wpf.Converters;
using Tordadex.MsiEditor.Wpf.Helpers;
using Tordadex.MsiEditor.Wpf.PluginHost;
using Tordadex.MsiEditor.Wpf.Views;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.UndoRedo;

using Microsoft.Win32;
using Tordadex.MsiEditor.Wpf.Controls;
using Tordadex.Common.Logging;
using MsiTable = Tordadex.MsiEditor.MsiTable;
using MsiRow = Tordadex.MsiEditor.MsiRow;
using MsiColumn = Tordadex.MsiEditor.MsiColumn;
using MsiRowView = Tordadex.MsiEditor.MsiRowView;
using MsiIceValidationResult = Tordadex.MsiEditor.MsiIceValidationResult;
using Msi = Tordadex.MsiEditor.Msi;
using Tordadex.MsiEditor.Exceptions;
using MsiBinary = Tordadex.MsiEditor.MsiBinary;
using MsiPath = Tordadex.MsiEditor.Helpers.MsiPath;
using MsiSummaryInformation = Tordadex.MsiEditor.MsiSummaryInformation;
using Helper = Tordadex.MsiEditor.Wpf.Helpers.Helper;

using Command = Tordadex.MsiEditor.Wpf.Commands.Command;
using MsiIceValidationResultExt = Tordadex.MsiEditor.Wpf.Controls.MsiIceValidationResultExt;
using Tordadex.MsiEditor.Wpf.Notifications;
using Tordadex.MsiEditor.Wpf.Properties;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
	//ViewModel for changing MSI file
	public class MsiViewModel : ViewModelBase
	{
		/// <summary>
		/// Raised by OnTransformChanged, which runs only when IsTransformApplied actually changes
		/// value.
		/// </summary>
		public delegate void TransformChangedEventHandler();
		public event TransformChangedEventHandler TransformChanged;
		/// <summary>
		/// Raised by OnTitleChanged: when FileName is set, when IsChanged flips, and on the
		/// document's IsMstLockedChange event.
		/// </summary>
		public delegate void TitleChangedDelegate();
		public event TitleChangedDelegate TitleChanged;

		/// <summary>
		/// Backing field for StandartFolderList. OnDirectoryMapsUpdated fills it with the
		/// configured root directories that are not yet in the document, and
		/// CanUseAddStandardFolder reads it.
		/// </summary>
		IEnumerable<RootDirectory> standartFolderList;
        public MsiTableViewModel FilteredFileTableViewModel
        {
            get;
            set;
        }

        public MsiTableViewModel FilteredRegistryTableViewModel
        {
            get;
            set;
        }

        public MsiTableViewModel FilteredPropertyTableViewModel
        {
            get;
            set;
        }

        /// <summary>
        /// Created in the constructor. Its SomePropertyIsChanged event re-raises notifications for
        /// itself and for PropertyCustomTable, so the bound property grid re-reads both after any
        /// filter edit.
        /// </summary>
        public MsiCustomPropertyTableFilters FiltersForMsiCustomPropertyTable
        {
            get;
            set;
        }

		/// <summary>
		/// Starts as true, so the validation results panel is expanded until the user collapses it.
		/// </summary>
		bool isValidationResultsExpanded = true;

	    /// <summary>
	    /// Throws ArgumentNullException on a null document. The order of steps matters: the
	    /// collections must exist before Reload, because Reload adds the placeholder operation and
	    /// hooks history events. The map-update handlers are attached only after Reload has built
	    /// TablesTab.
	    /// </summary>
	    private MsiViewModel(Msi msi)
	    {
			if (msi == null) throw new ArgumentNullException("msi");
	        Msi = msi;
	        Msi.TableListChanged += OnTableListChanged;
	        Msi.StatusChanged += OnMsiStatusChanged;
	        Msi.IceValidationResultsChanged += OnIceValidationResultsChanged;
            Msi.SelectTable += MsiSelectTable;
            // Operations and Pointers have to be created before Reload, because SetNullOperation
            // adds its placeholder entry to Operations.
            Operations = new ObservableCollection<OperationInfo>();
            Pointers = new ObservableCollection<OperationInfo>();
			DependentWindows = new List<Window>();

			// The plugin host receives the application's UI dispatcher, so this constructor needs
			// a running WPF Application.
			pluginHost = new EditorPluginHost(this, Msi, Application.Current.Dispatcher);
            // Reload has to run before the first UpgradeTable read, because RebuildUpgradeTable
            // takes HideTableCommand from TablesTab, which Reload creates.
            Reload();  

	        Msi.OnCompletelyLoaded += OnMsiCompletelyLoaded;
	        Msi.OnLookupsUpdated += OnLookupsUpdated;
	        Msi.DirectoryMapsUpdated += OnDirectoryMapsUpdated;
			Msi.FeatureMapsUpdated += OnFeatureMapsUpdated;
			Msi.RegistryMapsUpdated += OnRegistryMapsUpdated;
            Msi.ShortcutUpdated += OnShortcutUpdated;
			Msi.IsMstLockedChange += OnTitleChanged;
            Msi.PropertyMapsUpdated += OnPropertyCustomTableChanged;
            
            // The filter object lives as long as the view model. Its event is the only route by
            // which filter edits refresh PropertyCustomTable.
            FiltersForMsiCustomPropertyTable = new MsiCustomPropertyTableFilters();
            FiltersForMsiCustomPropertyTable.SomePropertyIsChanged += OnPropertyFiltersIsChanged;
	    }
        /// <summary>
        /// Both notifications are needed. The filter object has changed internally while its
        /// reference stays the same, and the custom property table has to be re-read with the new
        /// filters.
        /// </summary>
        void OnPropertyFiltersIsChanged(object sender, System.EventArgs arg)
        {
            OnPropertyChanged("FiltersForMsiCustomPropertyTable");
            OnPropertyChanged("PropertyCustomTable");
        }
        public void FileSystemCustomTablePropertyChanged()
        {
            OnPropertyChanged("FileSystemCustomTable");
        }

		public IEnumerable<RootDirectory> StandartFolderList
		{
			get { return standartFolderList; }
			set
			{
				standartFolderList = value;
				OnPropertyChanged("StandartFolderList");
			}
		}

		/// <summary>
		/// Raising FilteredTableForComponentChild makes bindings call its getter, which builds a
		/// new filtered view model for the current tree selection. The
		/// SelectedItemInFeatureComponentTree setter calls this method. Any exception thrown by a
		/// listener is swallowed, so a failing binding cannot break the selection change.
		/// </summary>
		public void UpdateSelectedItemInFeatureComponentTree()
		{
			try
			{
				OnPropertyChanged("FilteredTableForComponentChild");
			}
			catch
			{
			}
		}

		/// <summary>
		/// This method and the two after it only re-raise a notification for one custom table, so
		/// the bindings read the table again from the document. Exceptions thrown by listeners are
		/// ignored.
		/// </summary>
		public void UpdateCustomFilesTable()
		{
			try
			{
				OnPropertyChanged("FileSystemCustomTable");
			}
			catch
			{
			}
		}

		public void UpdateCustomRegistryTable()
		{
			try
			{
				OnPropertyChanged("RegistryCustomTable");
			}
			catch
			{
			}
		}

		public void UpdateCustomPropertiesTable()
		{
			try
			{
				OnPropertyChanged("PropertyCustomTable");
			}
			catch
			{
			}
		}

		/// <summary>
		/// Not cached: every read builds a new MsiTableViewModel and queues a new filter change on
		/// the table's DefaultView.
		/// </summary>
		public MsiTableViewModel FilteredTableForComponentChild
		{
			get
			{
				return GetFilteredTableForCurrentComponentChild();
			}
		}

		/// <summary>
		/// Returns null unless the selected tree item is a ComponentChild. The table is looked up
		/// by the selected item's Name, the filter value is the parent item's name, and the column
		/// comes from the Target of the first linked row. Example: a child named File under
		/// component C1, whose first linked row targets Component_, gives the File table filtered
		/// on Component_ = C1. With no linked rows the column name stays empty.
		/// </summary>
		MsiTableViewModel GetFilteredTableForCurrentComponentChild()
		{
			if (SelectedItemInFeatureComponentTree == null || SelectedItemInFeatureComponentTree.TreeItemType != TreeItemType.ComponentChild)
			{
				return null;
			}

			var columnName = string.Empty;

			ComponentChildTreeItem componentChildSelectedElement = SelectedItemInFeatureComponentTree as ComponentChildTreeItem;
			if (componentChildSelectedElement != null && componentChildSelectedElement.LinkedRows != null && componentChildSelectedElement.LinkedRows.Any())
			{
				columnName = componentChildSelectedElement.LinkedRows.FirstOrDefault().Target;
			}
			

			// Each call creates a fresh view model. It shares the table's HideTableCommand, so
			// hiding works the same as on the tables tab.
			MsiTableViewModel filteredTable = new MsiTableViewModel()
			{
				Table = Msi.Tables[SelectedItemInFeatureComponentTree.Name],
				HideTableCommand = TablesTab.HideTableCommand
			};

			// IsSelected is true, so the filter item counts as an active, checked filter when it
			// is added.
			var filterParamentres = new FilterBindingParamters
				{
					FilterItem = new FilterItem(SelectedItemInFeatureComponentTree.Parent.Name, FilterItemType.TextItem)
					{
						IsSelected = true
					},
					ColumnName = columnName
				};
			
			// The filter work is queued at Normal priority. It therefore runs after this getter
			// returns and the binding has taken the new view model, and it changes the table's
			// DefaultView, not the view model.
			Application.Current.Dispatcher.BeginInvoke(
				DispatcherPriority.Normal,
				new Action(() =>
					{
						// The flag is set to true on each rebuild. Nothing in this class sets it
						// back to false.
						NeedToUpdateFiltersCheckedByUser = true;

						// попытка решить проблему с обнулением проставленных фильтров при смене текущей таблицы в дереве
						filteredTable.Table.DefaultView.SaveCurrentFiltersCheckedByUser();
						// обнуляем все фильтры таблицы, на всякий случай
                        filteredTable.Table.DefaultView.RemoveFilters();
						// Adds the single component filter on the chosen column. When there are no
						// linked rows, columnName is still the empty string.
						filteredTable.Table.DefaultView.AddFilter(filterParamentres.FilterItem, columnName);
					}));
			return filteredTable;
		}

        public bool NeedToUpdateFiltersCheckedByUser { get; set; }
	    //Provider for Upgrade table
        public MsiTableViewModel UpgradeTable
        {
            // Every read builds a new view model. Passing null queues no notification; passing
            // "UpgradeTable" here would make each read queue another read.
            get { return RebuildUpgradeTable(MsiStandardTables.Upgrade, null); }
        }


        /// <summary>
        /// OnShortcutUpdated replaces the whole collection, so bindings see a new reference on each
        /// shortcut-map update.
        /// </summary>
        public ObservableCollection<ShortcutItem> ShortcutList
        {
            get
            {
                return shortcutList;
            }
            set
            {
                shortcutList = value;
                OnPropertyChanged("ShortcutList");
            }
        }

        /// <summary>
        /// Unlike the cached commands below, this returns a new command instance on each read.
        /// </summary>
        public ICommand GoToTableCommand
        {
            get { return new Command(GoToTable); }
        }

       
        /// <summary>
        /// Shares the GoToTable action, but can only execute while the document has a Registry
        /// table.
        /// </summary>
        public ICommand GoToRegistryTableCommand
        {
            get
            {
                return new Command(GoToTable, canExecute => CanGoToRegistryTable());
            }

        }

        ICommand goToFeatureComponentsCommand;
        public ICommand GoToFeatureComponentsCommand
        {
            get
            {
                // Created on first read and cached in the field, so the button keeps one command
                // and one CanExecute predicate.
                return goToFeatureComponentsCommand ?? (goToFeatureComponentsCommand = new Command(GoToFeatureComponents, canExecute => CanGoToFeatureComponents()));
            }
        }


        Command goToConditionCommand;

        public Command GoToConditionCommand
        {
            get
            {
                // Can only execute when a Condition table exists and a feature/component tree item
                // is selected.
                return goToConditionCommand ?? (goToConditionCommand = new Command(GoToConditionTable,
                                                                                   canExecute =>
                                                                                   CanExecuteGoToConditionCommand()));
            }
        }

        /// <summary>
        /// A new instance on each read. It is enabled only when the document has a Shortcut table.
        /// </summary>
        public Command GoToShortcutCommand
        {
            get
            {
                return new Command(GoToShortcut, canExecute => CanExecuteGoToShortcut());
            }
        }

        ICommand goToFeatureComponentTableCommand;
        public ICommand GoToFeatureComponentTableCommand
        {
            get
            {
                // Enabled only when the selected tree item is a Component or a Feature, the two
                // types GoToFeatureComponentTable can resolve.
                return goToFeatureComponentTableCommand
                       ??
                       (goToFeatureComponentTableCommand = new Command(GoToFeatureComponentTable,
                                                                       canExecute => CanGoToFeatureComponentTable()));
            }
        }



        Command deleteComponentOnFeatureComponentTreeCommand;
        public Command DeleteFeatureComponentOnFeatureComponentTreeCommand
        {
            get
            {
                // Enabled only when the document is writable, the main window is not busy, and a
                // Component or Feature is selected.
                return deleteComponentOnFeatureComponentTreeCommand ?? (deleteComponentOnFeatureComponentTreeCommand = new Command(DeleteFeatureComponentOnFeatureComponentTree, canExecute => CanDeleteFeatureComponentOnFeatureComponentTree()));
            }
        }


        /// <summary>
        /// A new instance on each read, with no CanExecute predicate. DeleteShortcut checks
        /// IsReadOnly itself.
        /// </summary>
        public ICommand DeleteShortcutCommand
        {
            get
            {
                return new Command(DeleteShortcut);
            }
        }

        public ICommand AddShortcutCommand
        {
            get { return new Command(AddShortcut); }
        }

        Command createKeyCommand;
        public Command CreateKeyCommand
        {
            get
            {
                // Enabled when the lookup helper has finished loading and the document is not
                // read-only.
                return createKeyCommand ?? (createKeyCommand = new Command(CreateRegistryKey, canExecute => CanCreateSubItemInTree()));
            }
        }

        Command addStandardFolderCommand;
        public Command AddStandardFolderCommand
        {
            get
            {
                // Enabled only while at least one standard folder is missing from the document.
                return addStandardFolderCommand ?? (addStandardFolderCommand = new Command(AddStandardFolder, canExecute => CanUseAddStandardFolder()));
            }
        }

        Command createDirectoryCommand;
        public Command CreateDirectoryCommand
        {
            get
            {
                // Needs a non-empty directory tree, plus the same loaded and writable conditions
                // as CreateKeyCommand.
                return createDirectoryCommand
                       ??
                       (createDirectoryCommand = new Command(CreateDirectory, canExecute => CanEditDirectoryInTree()));
            }
        }


        Command removeDirectoryCommand;
        public Command RemoveDirectoryCommand
        {
            get
            {
                // Also requires a selected directory that is not a system folder, and a main
                // window that is not busy.
                return removeDirectoryCommand
                       ?? (removeDirectoryCommand = new Command(RemoveDirectory, canExecute => CanRemoveDirectoryInTree()));
            }
        }


        Command deleteRegistryKeyCommand;
        public Command DeleteRegistryKeyCommand
        {
            get
            {
                // Requires a selected registry item below hive level (Depth > 0), a loaded lookup
                // helper, a writable document and an idle main window.
                return deleteRegistryKeyCommand ?? (deleteRegistryKeyCommand = new Command(DeleteRegistryKey, canExecute => CanDeleteRegistryKey()));
            }
        }

        Command renameRegistryKeyCommand;
        public Command RenameRegistryKeyCommand
        {
            get
            {
                return renameRegistryKeyCommand ?? (renameRegistryKeyCommand = new Command(RenameRegistryKey, canExecute => CanRenameRegistryKey()));
            }
        }

        Command renameDirectoryCommand;
        public Command RenameDirectoryCommand
        {
            get
            {
                return renameDirectoryCommand ?? (renameDirectoryCommand = new Command(RenameDirectory, canExecute => CanRenameDirectory()));
            }
        }

        Command renameFeatureComponentCommand;
        public Command RenameFeatureComponentCommand
        {
            get
            {
                return renameFeatureComponentCommand ?? (renameFeatureComponentCommand = new Command(RenameFeatureComponent, canExecute => CanRenameFeatureComponent()));
            }
        }

        Command cancelRenameFeatureComponentCommand;
        public Command CancelRenameFeatureComponentCommand
        {
            get
            {
                // CanCancelRenameFeatureComponent always returns true, so cancelling a
                // feature/component rename is never disabled.
                return cancelRenameFeatureComponentCommand ?? (cancelRenameFeatureComponentCommand = new Command(CancelRenameFeatureComponent, canExecute => CanCancelRenameFeatureComponent()));
            }
        }
        Command cancelRenameRegistryKeyCommand;
        public Command CancelRenameRegistryKeyCommand
        {
            get
            {
                // Reuses the rename predicate, so cancelling a rename is disabled under the same
                // busy, read-only and loading conditions as starting one.
                return cancelRenameRegistryKeyCommand ?? (cancelRenameRegistryKeyCommand = new Command(CancelRenameRegistryKey, canExecute => CanRenameRegistryKey()));
            }
        }

        Command cancelRenameDirectoryCommand;
        public Command CancelRenameDirectoryCommand
        {
            get
            {
                return cancelRenameDirectoryCommand ?? (cancelRenameDirectoryCommand = new Command(CancelRenameDirectory, canExecute => CanRenameDirectory()));
            }
        }


        /// <summary>
        /// OnFeatureMapsUpdated replaces this collection when the feature map asks for a tree
        /// rebuild.
        /// </summary>
        public ObservableCollection<FeatureTreeItem> FeatureTree
        {
            get { return featureTree; }
            set
            {
                featureTree = value;
                OnPropertyChanged("FeatureTree");
            }
        }

        /// <summary>
        /// OnDirectoryMapsUpdated replaces this collection on the UI thread.
        /// </summary>
        public ObservableCollection<DirectoryTreeItem> DirectoryTree
        {
            get
            {
                return directoryTree;
            }
            set
            {
                directoryTree = value;
                OnPropertyChanged("DirectoryTree");
            }
        }

        /// <summary>
        /// OnRegistryMapsUpdated assigns a copy of the map's tree, not the map's own collection.
        /// </summary>
        public ObservableCollection<RegistryTreeItem> RegistryTree
        {
            get { return registryTree; }
            set
            {
                registryTree = value;
                OnPropertyChanged("RegistryTree");
            }
        }

        /// <summary>
        /// Assigning the current value does nothing. Otherwise the ids of the new selection are
        /// pushed into FileSystemCustomTable.SelectedItemIDs: each entry of IdList is cast to
        /// ExpandedDirId and its DirectoryPath.MapItemId is taken. A null selection gives an empty
        /// set. Both properties are then raised so the file grid rebinds.
        /// </summary>
        public DirectoryTreeItem SelectedDirectoryInTree
        {
            get { return selectedDirectoryInTree; }
            set
            {
                if (selectedDirectoryInTree == value) return;
                selectedDirectoryInTree = value;

                if (FileSystemCustomTable != null)
				{
					FileSystemCustomTable.SelectedItemIDs = new HashSet<string>(selectedDirectoryInTree == null ? new string[0] :
						selectedDirectoryInTree.IdList.Select(id => (id as ExpandedDirId).DirectoryPath.MapItemId));
				}
                OnPropertyChanged("SelectedDirectoryInTree");
                OnPropertyChanged("FileSystemCustomTable");
            }
        }

        /// <summary>
        /// Raising RegistryCustomTable as well makes the registry grid re-read the custom table for
        /// the new key.
        /// </summary>
        public RegistryTreeItem SelectedRegistryInTree
        {
            get { return selectedRegistryInTree; }
            set
            {
                if (selectedRegistryInTree == value) return;
                selectedRegistryInTree = value;
                OnPropertyChanged("SelectedRegistryInTree");
                OnPropertyChanged("RegistryCustomTable");
            }
        }

		TreeItemBase selectedItemInFeatureComponentTree;
		/// <summary>
		/// Has no equality check, so every assignment, even of the same item, raises the
		/// notification and rebuilds the filtered child table.
		/// </summary>
		public TreeItemBase SelectedItemInFeatureComponentTree
		{
			get { return selectedItemInFeatureComponentTree; }
			set
			{
				selectedItemInFeatureComponentTree = value;
				OnPropertyChanged("SelectedItemInFeatureComponentTree");
				UpdateSelectedItemInFeatureComponentTree();
			}
		}


        Command addPointCommand;
        public Command AddPointCommand
        {
            // Enabled only while there is a Current operation. RemovePointCommand is enabled only
            // while a pointer is selected.
            get { return addPointCommand ?? (addPointCommand = new Command(p => AddPoint(), canExecute => CanAddPoint())); }
        }

        Command removePointCommand;
        public Command RemovePointCommand
        {
            get { return removePointCommand ?? (removePointCommand = new Command(p => RemovePoint(), canExecute => CurrentPointer != null)); }
        }

        /// <summary>
        /// The entry selected in the Pointers list; AddPoint sets it and RemovePoint removes it.
        /// </summary>
        public OperationInfo CurrentPointer
        {
            get
            {
                return selectedPointer;
            }
            set
            {
                selectedPointer = value;
                OnPropertyChanged("CurrentPointer");
            }
        }


        public EditorPluginHost PluginHost
        {
            get { return pluginHost; }
        }

        /// <summary>
        /// Mirrors the document's undo/redo history. Index 0 is meant to be the placeholder entry
        /// added by SetNullOperation, which stands for the state before any operation.
        /// </summary>
        public ObservableCollection<OperationInfo> Operations
        {
            get;
            set;
        }

        public ObservableCollection<OperationInfo> Pointers
        {
            get;
            set;
        }

        /// <summary>
        /// The entry that marks the current history position. The history event handlers set it on
        /// the UI thread.
        /// </summary>
        public OperationInfo Current
        {
            get
            {
                return selectedItem;
            }
            set
            {
                selectedItem = value;
                OnPropertyChanged("Current");
            }
        }

	    public bool IsValidationResultsExpanded
		{
			get { return isValidationResultsExpanded; }
			set
			{
				isValidationResultsExpanded = value;
				OnPropertyChanged("IsValidationResultsExpanded");
			}
		}

        int selectedTabIndex;
        public int SelectedTabIndex
        {
            get
            {
                return selectedTabIndex;
            }
            set
            {
                selectedTabIndex = value;
                OnPropertyChanged("SelectedTabIndex");
            }
        }

        bool isTransformApplied;
        /// <summary>
        /// The equality guard keeps TransformChanged from firing on repeated assignments. Reload
        /// sets this to false and SaveTransform sets it to true; IsSummaryInfoEnabled depends on
        /// it.
        /// </summary>
        public bool IsTransformApplied
        {
            get
            {
                return isTransformApplied;
            }
            set
            {
                if (isTransformApplied == value) return;
                isTransformApplied = value;
                OnPropertyChanged("IsTransformApplied");
				OnPropertyChanged("IsSummaryInfoEnabled");
				OnTransformChanged();

            }
        }

        /// <summary>
        /// Stored on the document. The title event is raised before the property notification.
        /// </summary>
        public string FileName
        {
            get { return Msi.FileName; }
            set
            {
                Msi.FileName = value;
                OnTitleChanged();
                OnPropertyChanged("FileName");
            }
        }

        public string FilePath
        {
            get { return Msi.OriginalMsiFilePath; }
        }


        /// <summary>
        /// The private setter raises TitleChanged and the notification only when the value flips.
        /// Saving, table-list events, added tables and undo/redo switches write it.
        /// </summary>
        public bool IsChanged
        {
            get
            {
                return isChanged;
            }
            private set
            {
                if (isChanged != value)
                {
                    isChanged = value;
                    OnTitleChanged();
                    OnPropertyChanged("IsChanged");
                }
            }
        }

        /// <summary>
        /// UpdateMsiStatus writes this, posted at DataBind priority from OnMsiStatusChanged.
        /// </summary>
        public string StatusInfo
        {
            get
            {
                return statusInfo;
            }
            private set
            {
                statusInfo = value;
                OnPropertyChanged("StatusInfo");
            }

        }

        /// <summary>
        /// The default Visibility value is Visible, so the grid and status bar start shown until
        /// ChangeControlsVisibility toggles them.
        /// </summary>
        private Visibility isGridAndStatusVisible;
        public Visibility IsGridAndStatusVisible
        {
            get
            {
                return isGridAndStatusVisible;
            }
            set
            {
                isGridAndStatusVisible = value;
                OnPropertyChanged("IsGridAndStatusVisible");
            }
        }

        /// <summary>
        /// SelectTableAndRowAndJumpToTablesTab sets this to true when the target table is empty, so
        /// that table can be shown.
        /// </summary>
        bool showEmptyTables;
        public bool ShowEmptyTables
        {
            get
            {
                return showEmptyTables;
            }
            set
            {
                showEmptyTables = value;
                OnPropertyChanged("ShowEmptyTables");
                // The list is rebuilt as View > Show empty tables does, also when the code sets it.
                TablesTab.HideTableCommand.Execute(value);
            }
        }

        /// <summary>
        /// Keeps the wrapper list cached in step with Msi.IceValidationResults. With equal counts
        /// the cache is returned untouched. When the source has grown, only the new items are
        /// wrapped: a cache of 3 with a source of 5 wraps indexes 3 and 4. When it has shrunk, the
        /// cache is cleared and rebuilt: 5 and 2 give 2 new wrappers. Errors are logged and null is
        /// returned.
        /// </summary>
        public List<MsiIceValidationResultExt> IceValidationResults
        {

            get
            {
                try
                {
                    if (iceValidationResultExts == null)
                    {
                        iceValidationResultExts = new List<MsiIceValidationResultExt>();
                    }
                    // Compares counts only. A same-length list with different contents is served
                    // from the cache.
                    if (iceValidationResultExts.Count == Msi.IceValidationResults.Count)
                    {
                        return iceValidationResultExts;
                    }
                    int exL = iceValidationResultExts.Count; //count of exist items
                    int newL = Msi.IceValidationResults.Count; //count of new items
                    if (exL < newL)
                    {
                        for (int i = exL; i < newL; i++)
                        {
                            iceValidationResultExts.Add(new MsiIceValidationResultExt(Msi.IceValidationResults[i]));
                        }
                    }
                    else
                    {
                        iceValidationResultExts.Clear();
                        for (int i = 0; i < Msi.IceValidationResults.Count; i++)
                        {
                            var item = Msi.IceValidationResults[i];
                            iceValidationResultExts.Add(new MsiIceValidationResultExt(item));
                        }
                    }

                    return iceValidationResultExts;
                }
                catch (Exception ex)
                {
                    Logger.Log(LogLevel.Error, "Unable get validation list: {0}", ex.Message);

                }
                return null;
            }
        }

        /// <summary>
        /// Reload creates this once per view model and reuses it on later reloads.
        /// </summary>
        TablesTabViewModel tablesTab;
        public TablesTabViewModel TablesTab
        {
            get
            {
                return tablesTab;
            }
            set
            {
                tablesTab = value;
                OnPropertyChanged("TablesTab");
            }
        }
		/// <summary>
		/// Also true when there is no document, so commands guarded by it stay disabled.
		/// </summary>
		public bool IsReadOnly
		{
			get { return Msi == null || Msi.IsReadOnlyMode; }
		}
		/// <summary>
		/// Summary information is editable only when no transform is applied and the document is
		/// writable.
		/// </summary>
		public bool IsSummaryInfoEnabled
		{
			get { return !IsTransformApplied && !IsReadOnly; }
		}

        Command selectValidationResultSourceCommand;
        public Command SelectValidationResultSourceCommand
        {
            get
            {
                return selectValidationResultSourceCommand ?? (selectValidationResultSourceCommand = new Command(SelectValidationResultSource));
            }
        }


		Command loadFileCommand;
		public Command LoadBinaryFromFileCommand
		{
			get
			{
				return loadFileCommand ?? (loadFileCommand = new Command(LoadBinaryFromFile));
			}
		}

        Command hideGridAndStatusCommand;
        public Command HideGridAndStatusCommand
        {
            get
            {
                return hideGridAndStatusCommand ?? (hideGridAndStatusCommand = new Command(ChangeControlsVisibility));
            }
        }


		Command saveFileCommand;
		public Command SaveBinaryToFileCommand
		{
			get
			{
				return saveFileCommand ?? (saveFileCommand = new Command(SaveBinaryToFile));
			}
		}

        Command clearValidationResultsCommand;
        public Command ClearValidationResultsCommand
        {
            get
            {
                // Both clearing and copying use CanUseClearValidation, so they are disabled while
                // validation runs and while there are no results.
                return clearValidationResultsCommand ?? (clearValidationResultsCommand = new Command(ClearValiadtion, CanUseClearValidation));
            }
        }

        Command newProductCodeCommand;
        public Command NewProductCodeCommand
        {
            get
            {
                // Disabled in read-only mode. The generated code goes into the Property table
                // through Helper.SetCellText.
                return newProductCodeCommand ?? (newProductCodeCommand = new Command(GenerateProductCode, param => !IsReadOnly));
            }
        }

        Command newUpgradeCodeCommand;
        public Command NewUpgradeCodeCommand
        {
            get
            {
                    return newUpgradeCodeCommand ?? (newUpgradeCodeCommand = new Command(GenerateUpgradeCode, param => !IsReadOnly));
            }
        }

        /// <summary>
        /// True only when results exist, their count is above zero and no validation is running at
        /// that moment.
        /// </summary>
        bool CanUseClearValidation(object o)
        {
            if (Msi != null &&
                Msi.IceValidationResults != null &&
                !Msi.IsValidating &&
                Msi.IceValidationResults.Count > 0)
            {
                return true;
            }
            return false;
        }

        Command copyValidationResultsCommand;
        public Command CopyValidationResultsCommand
        {
            get
            {
                return copyValidationResultsCommand ?? (copyValidationResultsCommand = new Command(CopyValidationResults, param => CanUseClearValidation(param)));
            }
        }

		public List<Window> DependentWindows
		{
			get; set;
		}

        /// <summary>
        /// CopyValidationResults uses this only when more than one item is selected. With one or
        /// none selected, the full list is copied.
        /// </summary>
        public List<MsiIceValidationResultExt> SelectedResultItems
        {
            get;
            set;
        }

        /// <summary>
        /// Returns null until the document's maps report IsLoaded, so bindings never see maps that
        /// are still being built. OnLookupsUpdated re-raises this property.
        /// </summary>
        public Tordadex.MsiEditor.Lookup.LookupMaps.LookupMaps LookupMaps
        {
            get
            {
                if (Msi == null || Msi.LookupMaps == null || !Msi.LookupMaps.IsLoaded)
                { return null; }
                return Msi.LookupMaps;
            }
        }

        /// <summary>
        /// False while the document is loading. After that it needs both the lookup helper and the
        /// lookup maps present and loaded. OnMsiCompletelyLoaded raises it.
        /// </summary>
        public bool CompletelyLoaded
        {
            get
            {
                if (Msi.IsLoading)
                    return false;
                if (Msi.LookupHelper != null && Msi.LookupMaps != null && Msi.LookupHelper.IsLoaded && Msi.LookupMaps.IsLoaded)
                { return true; }
                return false;
            }
        }

		/// <summary>
		/// This setter and the six after it share one pattern: skip an unchanged value, notify,
		/// then call MakeChangesToSummaryInfo. That call returns early while
		/// InitSummaryInfoProperties is loading the fields.
		/// </summary>
		public string SummaryInfoTitle
		{
			get { return summaryInfoTitle; }
			set
			{
				if (value == summaryInfoTitle) return;
				summaryInfoTitle = value;
				OnPropertyChanged("SummaryInfoTitle");
				MakeChangesToSummaryInfo();
			}
		}

		public string SummaryInfoAuthor
		{
			get { return summaryInfoAuthor; }
			set
			{
				if (value == summaryInfoAuthor) return;
				summaryInfoAuthor = value;
				OnPropertyChanged("SummaryInfoAuthor");
				MakeChangesToSummaryInfo();
			}
		}

		public string SummaryInfoSubject
		{
			get { return summaryInfoSubject; }
			set
			{
				if (value == summaryInfoSubject) return;
				summaryInfoSubject = value;
				OnPropertyChanged("SummaryInfoSubject");
				MakeChangesToSummaryInfo();
			}
		}

		public string SummaryInfoComments
		{
			get { return summaryInfoComments; }
			set
			{
				if (value == summaryInfoComments) return;
				summaryInfoComments = value;
				OnPropertyChanged("SummaryInfoComments");
				MakeChangesToSummaryInfo();
			}
		}

		public string SummaryInfoKeywords
		{
			get { return summaryInfoKeywords; }
			set
			{
				if (summaryInfoKeywords == value) return;
				summaryInfoKeywords = value;
				OnPropertyChanged("SummaryInfoKeywords");
				MakeChangesToSummaryInfo();
			}
		}

		public string SummaryInfoPlatform
		{
			get { return summaryInfoPlatform; }
			set
			{
				if (summaryInfoPlatform == value) return;
				summaryInfoPlatform = value;
				OnPropertyChanged("SummaryInfoPlatform");
				MakeChangesToSummaryInfo();
			}
		}

		public string SummaryInfoLanguage
		{
			get { return summaryInfoLanguage; }
			set
			{
				if (summaryInfoLanguage == value) return;
				summaryInfoLanguage = value;
				OnPropertyChanged("SummaryInfoLanguage");
				MakeChangesToSummaryInfo();
			}
		}

        /// <summary>
        /// These three properties read through to the document. Only the event handlers and Update
        /// methods raise their notifications.
        /// </summary>
        public MsiCustomRegistryTable RegistryCustomTable
        {
            get { return Msi.RegistryCustomTable; }
        }

        public MsiCustomFileTable FileSystemCustomTable
        {
            get { return Msi.FileSystemCustomTable; }
        }

        public MsiCustomPropertyTable PropertyCustomTable
        {
            get { return Msi.PropertyCustomTable; }
        }

        /// <summary>
        /// Handler for the document's PropertyMapsUpdated event. It makes the property grid re-read
        /// the custom table.
        /// </summary>
        void OnPropertyCustomTableChanged(object obj, UpdateEventArgs args)
        {
            OnPropertyChanged("PropertyCustomTable");
        }

		/// <summary>
		/// Set once in the constructor and never replaced.
		/// </summary>
		internal Msi Msi
		{
			get;
			private set;
		}

		public void OnTitleChanged()
		{
			if (TitleChanged != null)
				TitleChanged();

		}

	    /// <summary>
	    /// Static entry point for showing a document. Without a main window view model it does
	    /// nothing. The first call creates the view model for msi. Later calls reload the current
	    /// view against the document it already holds, and the msi argument is not used.
	    /// </summary>
	    public static void RefreshMsi(Msi msi)
        {
            var mainWindowViewModel = GeneralConfig.MainWindowViewModel;
            
			if (mainWindowViewModel == null) return;

	        if (mainWindowViewModel.CurrentView == null)            
		        mainWindowViewModel.CurrentView =  new MsiViewModel(msi);				
	        else
		        mainWindowViewModel.CurrentView.Reload();  
        }

		/// <summary>
		/// A null destination is passed as-is to Msi.Save and ChangeMutex. On success the file name
		/// and path are re-read and IsChanged is cleared. MsiOriginalFileIOException keeps the
		/// document marked changed and shows a warning box. Any other exception reaches the caller.
		/// </summary>
		public void SaveMsi(string destinationFilePath = null)
		{
			try
			{
				Msi.Save(destinationFilePath);
				GeneralConfig.ChangeMutex(destinationFilePath);
                OnPropertyChanged("FileName");
                OnPropertyChanged("FilePath");
				IsChanged = false;
			}
			catch (MsiOriginalFileIOException)
			{
				IsChanged = true;
                MessageBox.Show(GeneralConfig.MainWindow, Properties.Resources.ErrorOnSaveMsi, Properties.Resources.MessageTitleError, MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}

        /// <summary>
        /// The busy indicator is shown only while the results are unset and cleared.
        /// UpdateIceValidationResults then sees the cache count differ from the now-empty source
        /// and raises the notification. The getter then rebuilds the empty list: a cache of 4
        /// against 0 clears it.
        /// </summary>
        public void ClearValiadtion(object o)
        {
            var msi = Msi;
            GeneralConfig.MainWindowViewModel.IsLoading = true;
            msi.UnsetValidationResults();
            msi.IceValidationResults.Clear();
			GeneralConfig.MainWindowViewModel.IsLoading = false;
            UpdateIceValidationResults();
        }

        /// <summary>
        /// Empties the undo stack and the mirrored list, adds the placeholder back, then jumps to
        /// index 0. For the placeholder that takes the UndoHistory branch of JumpToSelected.
        /// </summary>
        public void ClearOperations()
        {
            Msi.UndoRedoHistory.ClearStack();
            Operations.Clear();
            SetNullOperation();
            JumpToSelected(Operations[0]);
            OnPropertyChanged("Operations");
        }

        /// <summary>
        /// Returns without touching the clipboard when there are no results. Each result becomes
        /// one tab-separated line: file name, ICE, type, description, help, table, column, key and
        /// cub file. The key is empty when null, a single part as-is, and several parts joined by
        /// "|": {"File1","Comp"} gives "File1|Comp".
        /// </summary>
        public void CopyValidationResults(object o)
        {
            if (Msi == null ||
                IceValidationResults == null ||
                IceValidationResults.Count == 0)
            {
                return;
            }

            var validationResults = IceValidationResults;
            if (SelectedResultItems != null && SelectedResultItems.Count > 1)
                validationResults = SelectedResultItems;

            var sb = new StringBuilder();
            foreach (var item in validationResults)
            {
                sb.AppendFormat("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}{9}",
                    Msi.FileName,
                    item.Ice,
                    item.Type,
                    item.Description,
                    item.Help,
                    item.Table,
                    item.Column,
                    item.Key != null ?
                    item.Key.Length > 0 && item.Key.Length > 1 ?
                    string.Join("|", item.Key) : item.Key[0] : string.Empty,
                    item.Cub,
                    Environment.NewLine);
            }

            var str = sb.ToString();

            // An empty list produces an empty string, which is never sent to the clipboard.
            if (string.IsNullOrEmpty(str)) { return; }

            try
            {
                // Clipboard calls can throw while another process holds the clipboard. That is
                // logged as a warning and the copy is dropped.
                Clipboard.Clear();
                Clipboard.SetText(str, TextDataFormat.UnicodeText);
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Warning, ex, "Attemp to set clipboard text, while it's bussy");
            }
        }

        void OnTransformChanged()
		{
			if (TransformChanged != null)
				TransformChanged();
		}



        /// <summary>
        /// Builds TablesTab only once. On later reloads the TableAdded handler is detached before
        /// being attached again, so it stays attached once. Reload then resets the transform flag,
        /// reloads the tables, rewires summary-info and history events, adds the placeholder
        /// operation, reloads the history, copies the summary fields, and queues an UpgradeTable
        /// notification.
        /// </summary>
        void Reload()
        {
            if (TablesTab == null)
            {
                TablesTab = new TablesTabViewModel(Msi);
            }
            else
            {
                // The existing TablesTab is kept, but bindings are told to re-read it against the
                // reloaded document.
                OnPropertyChanged("TablesTab");
                TablesTab.TableAdded -= OnTableAdded;
            }
            // Raises TransformChanged only if a transform was marked applied before the reload.
            IsTransformApplied = false;
            TablesTab.TableAdded += OnTableAdded;
            TablesTab.Reload();
			
            // Removing the handler before adding it keeps exactly one subscription across repeated
            // reloads.
            Msi.SummaryInformation.SummaryInfoChanged -= OnSummaryInfoChanged;
            Msi.SummaryInformation.SummaryInfoChanged += OnSummaryInfoChanged;

            // Adds the placeholder entry to Operations. On a first load the list is empty, so the
            // placeholder lands at index 0.
            SetNullOperation();
            UpdateEvents();
            // Runs after UpdateEvents, so history events raised during the reload reach this view
            // model's handlers.
            Msi.UndoRedoHistory.Reload();
            // Runs with the summary gate closed, so copying the fields in records no edit.
            InitSummaryInfoProperties();

            // Passing the property name queues an UpgradeTable notification, so bindings fetch a
            // view model for the reloaded table.
            RebuildUpgradeTable(MsiStandardTables.Upgrade, "UpgradeTable");
        }

        /// <summary>
        /// An external change to the summary information refreshes the bound fields.
        /// MakeChangesToSummaryInfo detaches this handler while it writes.
        /// </summary>
        void OnSummaryInfoChanged(object sender, EventArgs e)
		{
			InitSummaryInfoProperties();
		}

        /// <summary>
        /// Finds the Shortcut table by exact, case-sensitive name and returns quietly when it is
        /// missing. A throwaway table view model is built only to start a new row.
        /// </summary>
        void AddShortcut(object o)
        {
            var shortcutTable = Msi.Tables.FirstOrDefault(tabl => string.Equals(tabl.TableName, "Shortcut"));
            if (shortcutTable == null) return;
            var shortcutTableModel = new MsiTableViewModel {Table = shortcutTable};
            shortcutTableModel.BuildNewRow();
        }

        /// <summary>
        /// The parameter is the shortcut ListView. Deletion needs a writable document, a selected
        /// ShortcutItem with IsSelected true, and a backing row.
        /// </summary>
        void DeleteShortcut(object param)
        {
            if (IsReadOnly)
                return;
            var lvShortCuts = param as ListView;
            if (lvShortCuts == null) return;
            var shortCut = lvShortCuts.SelectedItem as ShortcutItem;
            if (shortCut == null || shortCut.IsSelected == false) return;

            var row = shortCut.CurrentMsiRow;
            if (row == null) return;
            Helper.RemoveRow(row);
        }

        bool CanExecuteGoToConditionCommand()
        {
            return Msi != null
                   &&
                   Msi.Tables[MsiStandardTables.Condition]
                   !=
                   null
                   &&
                   SelectedItemInFeatureComponentTree != null;
        }

        bool CanExecuteGoToShortcut()
        {
            return Msi != null
                   &&
                   Msi.Tables[MsiStandardTables.Shortcut] != null;
        }

        /// <summary>
        /// With no selected shortcut the row stays null, so only the Shortcut table is selected and
        /// no row is picked.
        /// </summary>
        void GoToShortcut(object param)
        {
            var lvShortCuts = param as ListView;
            var shortCutTable = Msi.Tables[MsiStandardTables.Shortcut];
            if (lvShortCuts == null
                || shortCutTable == null)
            {
                return;
            }
            MsiRow shortCutMsiRow = null;

            var shortCut = lvShortCuts.SelectedItem as ShortcutItem;
            if (shortCut != null && shortCut.IsSelected == true)
            {
                shortCutMsiRow = shortCut.CurrentMsiRow;
            }
            SelectTableAndRowAndJumpToTablesTab(shortCutTable, shortCutMsiRow);

        }

        /// <summary>
        /// Picks the first Condition row whose Feature_ matches the selected tree item's name. With
        /// no match the row is null and only the table is shown.
        /// </summary>
        void GoToConditionTable(object param)
        {
            var condTable = Msi.Tables[MsiStandardTables.Condition];
            var featureRow = condTable.Rows.Cast<MsiRow>().FirstOrDefault(
                x => x["Feature_"].ToString() == SelectedItemInFeatureComponentTree.Name);

            SelectTableAndRowAndJumpToTablesTab(condTable, featureRow);

        }

        /// <summary>
        /// Only Components and Features can be deleted here. The linked map items are removed
        /// inside Helper.AsyncBusyAction.
        /// </summary>
        void DeleteFeatureComponentOnFeatureComponentTree(object param)
        {
			if (SelectedItemInFeatureComponentTree == null ||
				(SelectedItemInFeatureComponentTree.TreeItemType != TreeItemType.Component && SelectedItemInFeatureComponentTree.TreeItemType != TreeItemType.Feature)) return;

			Helper.AsyncBusyAction(() => selectedItemInFeatureComponentTree.DeleteLinkedMapItems());
        }

        bool CanDeleteFeatureComponentOnFeatureComponentTree()
        {
            return !Msi.IsReadOnlyMode &&
				!GeneralConfig.MainWindowViewModel.IsBusy &&
				SelectedItemInFeatureComponentTree != null
                   &&
                   (SelectedItemInFeatureComponentTree.TreeItemType == TreeItemType.Component ||
                    SelectedItemInFeatureComponentTree.TreeItemType == TreeItemType.Feature);

        }

        /// <summary>
        /// Chooses the Component or Feature table by item type, then finds the row whose primary
        /// key equals the item name. It stops without a message when either the table or the row is
        /// missing.
        /// </summary>
        void GoToFeatureComponentTable(object param)
        {
            var item = SelectedItemInFeatureComponentTree;

            if (item == null || item.TreeItemType != TreeItemType.Component
                && item.TreeItemType != TreeItemType.Feature)
            {
                return;
            }

            MsiTable msiTable = null;

            switch (item.TreeItemType)
            {
                case TreeItemType.Component:
                    msiTable = Msi.Tables[MsiStandardTables.Component];
                    break;
                case TreeItemType.Feature:
                    msiTable = Msi.Tables[MsiStandardTables.Feature];
                    break;
            }

            if (msiTable == null) return;
            var selectedRow = msiTable.Rows.GetByKeys(item.Name);
            if (selectedRow == null)
            {
                return;
            }

            SelectTableAndRowAndJumpToTablesTab(msiTable, selectedRow);
        }

        bool CanGoToFeatureComponentTable()
        {
            var item = SelectedItemInFeatureComponentTree;
            if (item == null)
            {
                return false;
            }
            if (item.TreeItemType == TreeItemType.Component || item.TreeItemType == TreeItemType.Feature)
            {
                return true;
            }
            return false;
        }


        public bool CanGoToRegistryTable()
        {
            return Msi.Tables[MsiStandardTables.Registry] != null;
        }

        /// <summary>
        /// Depends on CanGoToFeatureComponents having checked the table and the selection. It takes
        /// the first row matching the item by Component_ or Feature_; any other item type leaves
        /// the row null, so only the table is opened.
        /// </summary>
        void GoToFeatureComponents(object param)
        {
           
                var featureComponentTable = Msi.Tables[MsiStandardTables.FeatureComponent];
                MsiRow msiRow = null;
                switch (SelectedItemInFeatureComponentTree.TreeItemType)
                {
                    case TreeItemType.Component:
                        msiRow = featureComponentTable.Rows.Cast<MsiRow>().FirstOrDefault(
                            x => x["Component_"].ToString() == SelectedItemInFeatureComponentTree.Name);

                        break;
                    case TreeItemType.Feature:
                        msiRow = featureComponentTable.Rows.Cast<MsiRow>().FirstOrDefault(
                            x => x["Feature_"].ToString() == SelectedItemInFeatureComponentTree.Name);

                        break;
                }
                SelectTableAndRowAndJumpToTablesTab(featureComponentTable, msiRow);
        }

        bool CanGoToFeatureComponents()
        {
            return Msi != null && Msi.Tables[MsiStandardTables.FeatureComponent] != null

                && SelectedItemInFeatureComponentTree != null;
        }


        /// <summary>
        /// Works for any table type. It builds a new view model with TablesTab's HideTableCommand
        /// and returns it. When a property name is given, the notification is queued at Normal
        /// priority and errors thrown by its listeners are ignored.
        /// </summary>
        public MsiTableViewModel RebuildUpgradeTable(MsiStandardTables tableType, string propertyChangedName = null)
        {
            var table = new MsiTableViewModel { Table = Msi.Tables[tableType], HideTableCommand = TablesTab.HideTableCommand };
            if (!string.IsNullOrEmpty(propertyChangedName))
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            try
                            {
                                OnPropertyChanged(propertyChangedName);
                            }
                            catch
                            {
                            }
                        }));
            return table;
        }

        /// <summary>
        /// Finds the underlying table row behind the selection on the current editor tab and opens
        /// it on the tables tab. The Files tab maps custom file rows back through FileMap or
        /// IniFileMap, and with no grid row it opens the selected directory's Directory row. The
        /// Registry tab maps through RegistryMap. Any other tab uses the grid row itself, and with
        /// no row it just opens the view model's table.
        /// </summary>
        public void GoToTable(object param)
        {
            var fileTableViewModel = param as MsiTableViewModel;
            MsiRowView gridCellInfoItem = null;
            if (fileTableViewModel != null)
                gridCellInfoItem = fileTableViewModel.SelectedRowView;
            MsiRow currentFileRow = null;
            MsiTable currentTableName = null;
            var tabType = GeneralConfig.MainWindowViewModel.SelectedTabType;
            if (tabType == EditorTabType.FilesTab)
            {
                if (gridCellInfoItem == null || gridCellInfoItem.Row == null)
                {
                    var dirItem = SelectedDirectoryInTree;
                    if (dirItem == null) return;
                    currentTableName = Msi.Tables[MsiStandardTables.Directory];
                    currentFileRow = Msi.LookupMaps.DirectoryMap[dirItem.DirectoryId].CurrentMsiRow;
                    SelectTableAndRowAndJumpToTablesTab(currentTableName, currentFileRow);
                    return;
                }

                var customFileTable = gridCellInfoItem.Row as MsiCustomFileRow;
                if (customFileTable == null) return;
                currentTableName = Msi.Tables[customFileTable.OriginalTableName];
                // The first original key is the item's id in the lookup map.
                string fileId = customFileTable.OriginalKeys.Keys.First();
                if (customFileTable.OriginalTableName == MsiStandardTables.File.ToString())
                {
                    currentFileRow = Msi.LookupMaps.FileMap[fileId].CurrentMsiRow;

                }
                // Original tables other than File and IniFile leave the row null here and fall
                // back to the grid row further down.
                if (customFileTable.OriginalTableName == MsiStandardTables.IniFile.ToString())
                {

                    currentFileRow = Msi.LookupMaps.IniFileMap[fileId].CurrentMsiRow;
                }
            }
            //RegistryTable
            if (tabType == EditorTabType.RegistryTab)
            {
                if (gridCellInfoItem == null || gridCellInfoItem.Row == null)
                {
                    SelectTableAndRowAndJumpToTablesTab(Msi.Tables[MsiStandardTables.Registry], null);
                    return;
                }
                var customRegistryTable = gridCellInfoItem.Row as MsiCustomRegistryRow;
                if (customRegistryTable == null) return;
                string regKeyId = customRegistryTable.OriginalKeys.Keys.First();
                currentFileRow = Msi.LookupMaps.RegistryMap[regKeyId].CurrentMsiRow;
                if (currentFileRow != null)
                    currentTableName = currentFileRow.Table;
            }

            // Only other tabs can get here without a grid row, because both tab branches have
            // already returned in that case.
            if (gridCellInfoItem == null || gridCellInfoItem.Row == null)
            {
                if (fileTableViewModel != null) SelectTableAndRowAndJumpToTablesTab(fileTableViewModel.Table, null);
                return;
            }
            // Falls back to the grid row and its own table when no map lookup produced one.
            if (currentTableName == null || currentFileRow == null)
            {
                currentFileRow = gridCellInfoItem.Row;
                currentTableName = currentFileRow.Table;
            }
            if (currentTableName == null || currentFileRow == null) return;

            SelectTableAndRowAndJumpToTablesTab(currentTableName, currentFileRow);
        }



        bool CanAddPoint()
        {
            return Current != null;
        }

        /// <summary>
        /// Adding an entry that is already a pointer does nothing. A new pointer also becomes
        /// CurrentPointer.
        /// </summary>
        void AddPoint()
        {
            if (!Pointers.Contains(Current))
            {
                Pointers.Add(Current);
                CurrentPointer = Current;
            }
        }

		/// <summary>
		/// Closes the gate first, so each setter's MakeChangesToSummaryInfo returns early. Copying
		/// the document's values into the fields therefore records no edit and does not mark the
		/// document changed. The gate opens again after the last field.
		/// </summary>
		void InitSummaryInfoProperties()
		{
			isSummaryInfoLoaded = false;
			SummaryInfoTitle = Msi.SummaryInformation.Title;
			SummaryInfoAuthor = Msi.SummaryInformation.Author;
			SummaryInfoSubject = Msi.SummaryInformation.Subject;
			SummaryInfoComments = Msi.SummaryInformation.Comments;
			SummaryInfoKeywords = Msi.SummaryInformation.KeyWords;
			SummaryInfoPlatform = Msi.SummaryInformation.Platform;
			SummaryInfoLanguage = Msi.SummaryInformation.Language;
			isSummaryInfoLoaded = true;
		}

		/// <summary>
		/// Runs after any one field edit. It snapshots all summary values, including those not
		/// edited here, as the originals. Then it writes all seven edited fields back with the
		/// change handler detached, applies an EditSummaryInfoOperation built from the snapshot,
		/// and marks the document changed.
		/// </summary>
		void MakeChangesToSummaryInfo()
		{
			if (!isSummaryInfoLoaded) return;
			Hashtable originalvalues = new Hashtable();

			var sumInfo = Msi.SummaryInformation;
			originalvalues.Add("Title", sumInfo.Title);
			originalvalues.Add("Author", sumInfo.Author);
			originalvalues.Add("Subject", sumInfo.Subject);
			originalvalues.Add("Comments", sumInfo.Comments);
			originalvalues.Add("Keywords", sumInfo.KeyWords);
			originalvalues.Add("Language", sumInfo.Language);
			originalvalues.Add("PackageCode", sumInfo.PackageCode);
			originalvalues.Add("CodePage", sumInfo.CodePage);
			originalvalues.Add("Platform", sumInfo.Platform);
			// The "Schema" entry holds the PageCount value.
			originalvalues.Add("Schema", sumInfo.PageCount);
			originalvalues.Add("Security", sumInfo.Security);
			originalvalues.Add("ImageType", sumInfo.ImageType);
			originalvalues.Add("RequireElevatedPriv", sumInfo.IsRequireElevatedPrivileges);

			
			
			// Detaching stops the document's change event from re-running
			// InitSummaryInfoProperties in the middle of the write-back.
			Msi.SummaryInformation.SummaryInfoChanged -= OnSummaryInfoChanged;
			Msi.SummaryInformation.Title = SummaryInfoTitle;
			Msi.SummaryInformation.Author = SummaryInfoAuthor;
			Msi.SummaryInformation.Subject = SummaryInfoSubject;
			Msi.SummaryInformation.Comments = SummaryInfoComments;
			Msi.SummaryInformation.KeyWords = SummaryInfoKeywords;
			Msi.SummaryInformation.Platform = SummaryInfoPlatform;
			Msi.SummaryInformation.Language = SummaryInfoLanguage;
			Msi.SummaryInformation.SummaryInfoChanged += OnSummaryInfoChanged;

            // The operation receives the snapshot taken before the fields were written; Do applies
            // it.
            var editSummaryInfoOp = new EditSummaryInfoOperation(Msi, originalvalues);
            editSummaryInfoOp.Do();

            SetIsMsiChanged(true);

		}

        void RemovePoint()
        {
            if (Pointers.Contains(CurrentPointer))
            {
                Pointers.Remove(CurrentPointer);
            }
        }

        /// <summary>
        /// Null is ignored. A real entry replays the history up to its operation. The placeholder
        /// undoes the whole history, back to the loaded state.
        /// </summary>
        public void JumpToSelected(OperationInfo op)
        {
            if (op == null)
            {
                return;
            }

            if (!op.IsNullOperation)
                Msi.UndoRedoHistory.ReloadTill(op.Operation);
            else
                Msi.UndoRedoHistory.UndoHistory();
        }

        /// <summary>
        /// Returns when Current already equals previousValue. Otherwise it jumps and then syncs
        /// IsChanged with the history: an unchanged document moved off zero state becomes changed,
        /// and a changed document moved back to zero state becomes unchanged.
        /// </summary>
        internal void SwitchOperation(OperationInfo op, Tordadex.MsiEditor.UndoRedo.OperationInfo previousValue = null)
        {
            if (this.Current == previousValue) return;

            this.JumpToSelected(op);
            if (!this.IsChanged && !Msi.UndoRedoHistory.IsZeroState)
            {
                this.SetIsMsiChanged(true);
                return;
            }
            if (this.IsChanged && Msi.UndoRedoHistory.IsZeroState)
            {
                this.SetIsMsiChanged(false);
            }
        }

        /// <summary>
        /// On the UI thread, makes the entry that wraps the reported operation Current. When no
        /// entry matches, it jumps to index 0, the placeholder, which undoes the history.
        /// </summary>
        private void UndoRedoHistoryOperationChanged(BaseUndoRedo baseUndoRedo)
        {
            if (Operations == null) return;

            bool isFound = false;
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    foreach (var operation in Operations)
                    {
                        if (operation.Operation == baseUndoRedo)
                        {
                            Current = operation;
                            isFound = true;
                            break;
                        }
                    }

                    if (!isFound)
                    {
                        JumpToSelected(Operations[0]);
                    }
                });
        }

        /// <summary>
        /// Rebuilds the mirrored list from the history on the UI thread. It clears operations and
        /// pointers, adds the placeholder, and adds one entry per operation; the entry for current
        /// becomes Current. A null current selects index 0. If Current is still null and startStack
        /// is false, the last entry is used.
        /// </summary>
        void UndoRedoHistoryOperationReload(List<BaseUndoRedo> sender, BaseUndoRedo current)
        {
            if (sender == null || sender.Count < 0) return;
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    Operations.Clear();
                    Pointers.Clear();
                    SetNullOperation();
                    foreach (var o in sender)
                    {
                        var operationInfo = new OperationInfo(o)
                        {
                            TableName = o.TableName
                        };
                        Operations.Add(operationInfo);
                        if (o == current)
                        {
                            Current = operationInfo;
                        }
                    }
                    if (current == null)
                        Current = Operations[0];

                    if (Current == null && !startStack)
                    {
                        Current = Operations.Count > 0
                                      ? Operations[Operations.Count - 1]
                                      : null;
                        startStack = false;
                    }
                });
        }

        /// <summary>
        /// Appends an entry for the new operation and makes it Current, so the history view follows
        /// each new edit.
        /// </summary>
        void UndoRedoHistoryOperationAdded(BaseUndoRedo sender)
        {
            if (Operations != null)
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                                                          {
                                                              Operations.Add(
                                                                  new OperationInfo(sender)
                                                                  {
                                                                      TableName
                                                                          =
                                                                          sender.TableName
                                                                  });

                                                              Current = Operations[Operations.Count - 1];
                                                          });
        }

        /// <summary>
        /// Adds an entry wrapping a bare BaseUndoRedo and labels it from resources. Because it
        /// edits Operations[0], the new entry is the one labelled only when the list was empty
        /// beforehand, as in ClearOperations and the reload handler.
        /// </summary>
        void SetNullOperation()
        {
            DispatcherHelper.CheckBeginInvokeOnUI(
                () =>
                {
                    Operations.Add(new OperationInfo(new BaseUndoRedo()));
                    Operations[0].TableName = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("OperationHistoryWindowClearSol");
                    Operations[0].IsNullOperation = true;
                });
        }

        internal string GetSelectedTableName()
        {
            return TablesTab.SelectedTableName;
        }

        /// <summary>
        /// Matches the exact table name in a snapshot of the list. SingleOrDefault throws if two
        /// entries share the name. An unknown name falls back to the first table in the list.
        /// </summary>
        internal void SelectTableByName(string tableName)
        {
            var tab = TablesTab.TableList.Tables.ToArray().SingleOrDefault(x => x.TableName == tableName);
            if (tab != null)
                TablesTab.SelectedTable = tab;
            else
                TablesTab.SelectedTable = TablesTab.TableList.Tables[0];
        }

        /// <summary>
        /// Clears the previously selected column, checks that the table exists (logging a warning
        /// if not) and selects it. With keys, the row view is found by keys alone when rowIndex is
        /// negative, or by keys and index otherwise. A key-count mismatch is logged and stops the
        /// method. An empty key array selects only the table.
        /// </summary>
        internal void SelectTableRow(string tableName, string[] keys, string column, int rowIndex)
        {
            if (Msi == null || Msi.Tables == null)
                return;

            // Expects SelectedTableViewModel to be set whenever the tables tab holds a document.
            if (TablesTab.SelectedTableViewModel.SelectedRowView != null)
                TablesTab.SelectedTableViewModel.SelectedRowView.SelectedColumn = null;

            var table = Msi.Tables[tableName];
            if (table == null)
            {
                Logger.Log(LogLevel.Warning, "Unable to track validation result. Table '{0}' not found.", tableName);
                return;
            }

            SelectTableByName(tableName);

            if (keys.Length > 0)
            {
                MsiRowView rowView = null;

                try
                {
                    rowView = rowIndex < 0 ? table.DefaultView.GetRowView(keys) : table.DefaultView.GetRowViewWithIndex(keys, rowIndex);
                }
                catch (ArgumentException)
                {
                    Logger.Log(LogLevel.Error, "Unable to track validation result. Error getting row by primary keys - primary keys count mismatch.");
                    return;
                }

                // The column is marked on the row view, then focus is set in the table named by
                // Msi.SelectedTable. Any failure while focusing is ignored.
                if (column != null && rowView != null)
                {
                    rowView.SelectedColumn = column;

                    try
                    {
                        var selectedTable = Msi.Tables[Msi.SelectedTable];
                        selectedTable.SetCellFocus(rowView.Row.IndexOf, selectedTable.Columns[column].IndexOf);
                    }
                    catch (Exception) { }
                }

                // SelectTableByName hands the table to the grid at ApplicationIdle, which clears the
                // selection, so the row is chosen after it at the same priority.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => TablesTab.SelectedTableViewModel.SelectedRowView = rowView));
            }
        }

        /// <summary>
        /// Writes the transform and resets the history's zero point, so the saved state counts as
        /// unchanged. It then clears IsChanged, marks the transform applied and raises
        /// TransformChanged. The mutex key joins both paths, as in "patch.mst|setup.msi". On
        /// MsiException a status message is set and false is returned.
        /// </summary>
        internal bool SaveTransform(string fileName)
        {
            try
            {
                Msi.SaveTransform(fileName);
                Msi.UndoRedoHistory.ReloadZeroIndex();
                IsChanged = false;
                IsTransformApplied = true;
                GeneralConfig.ChangeMutex(string.Format("{0}|{1}", fileName, Msi.OriginalMsiFilePath));
            }
            catch (MsiException)
            {
                Msi.SetStatus(TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorApplyTransformEmpty"));
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Created in the constructor with the UI dispatcher; LoadPlugin hands plugins to it.
        /// </summary>
        readonly EditorPluginHost pluginHost;
        OperationHistoryViewModel operationHistoryViewModel;
        ObservableCollection<ShortcutItem> shortcutList;
        ObservableCollection<FeatureTreeItem> featureTree;
        ObservableCollection<DirectoryTreeItem> directoryTree;
        ObservableCollection<RegistryTreeItem> registryTree;
        DirectoryTreeItem selectedDirectoryInTree;
        RegistryTreeItem selectedRegistryInTree;
        OperationInfo selectedPointer;
        OperationInfo selectedItem;
        /// <summary>
        /// Read only by the history reload handler; this class never sets it to true.
        /// </summary>
        bool startStack;
        bool isChanged;
        /// <summary>
        /// Gate read by MakeChangesToSummaryInfo. It is false while InitSummaryInfoProperties
        /// copies values in.
        /// </summary>
        bool isSummaryInfoLoaded;
        string statusInfo;
        /// <summary>
        /// Cache of validation wrappers, kept in step with the document by the IceValidationResults
        /// getter.
        /// </summary>
        List<MsiIceValidationResultExt> iceValidationResultExts;
        string summaryInfoTitle;
        string summaryInfoAuthor;
        string summaryInfoSubject;
        string summaryInfoComments;
        string summaryInfoKeywords;
        string summaryInfoPlatform;
        string summaryInfoLanguage;

        internal void LoadPlugin(Tordadex.MsiEditor.Plugins.PluginListItem plugin)
        {
            this.pluginHost.LoadPlugin(plugin);
        }

        /// <summary>
        /// Runs the document's ICE validation with the given cub file. Results arrive through
        /// OnIceValidationResultsChanged.
        /// </summary>
        internal void Validate(string cubFile)
        {
            this.Msi.Validate(cubFile);
        }

        /// <summary>
        /// The parameter has to be an MsiIceValidationResult. A result with no table does nothing.
        /// One missing its key or column opens only the table. Otherwise the row is located by
        /// primary keys alone, because of the -1 index.
        /// </summary>
        private void SelectValidationResultSource(object parameter)
        {
            if (parameter == null) return;
            
            var validationResult = parameter as MsiIceValidationResult;

            if (validationResult == null)
            {
                Logger.Log(LogLevel.Warning, "Unable to select validation result source. Received object is not MsiIceValidationResult");
                return;
            }

            if (string.IsNullOrEmpty(validationResult.Table)) return;

            if (validationResult.Key == null || validationResult.Column == null)
            {
                SelectTableByName(validationResult.Table);
                return;
            }

            SelectTableRow(validationResult.Table, validationResult.Key, validationResult.Column, -1);
        }

        /// <summary>
        /// Collects one add-row operation per missing directory, parents first, and wraps them in a
        /// single GroupOperation. The group is recorded in the Directory table's history and then
        /// applied. The new folder's tree path is then read from DirectoryMap, the item is selected
        /// there, and it is handed to the group operation.
        /// </summary>
        void AddStandardFolder(object param)
        {
            RootDirectory folder = param as RootDirectory;
            MsiTable directoryTable = Msi.Tables["Directory"];
            var operationList = new List<BaseUndoRedo>();
            var detailList = new List<string>();
            AddStandardDirectoryToTable(folder, ref operationList, ref detailList, directoryTable);
            var groupOp = new GroupOperation(operationList, Msi, string.Format("Create Directory row '{0}'. Suboperations:", folder.DirecotryId), MsiStandardTables.Directory.ToString(), detailList);
            directoryTable.UndoRedoHistory.Do(groupOp);
            groupOp.Do();
            string pathToCreatedDirectory = Msi.LookupMaps.DirectoryMap[folder.DirecotryId].FullTreePath;
            groupOp.SetTreeItemToSelect(SelectCreatedDirectory(pathToCreatedDirectory));
        }

        /// <summary>
        /// Null ends the method, which also ends the recursion. When the parent is not in
        /// DirectoryMap, the method first recurses on the configured root directory with that id,
        /// so the parent's row is queued before the child's. Example: folder A whose parent B is
        /// missing and whose grandparent is present queues [add B, add A]. Directory_Parent always
        /// receives the configured parent id.
        /// </summary>
        private void AddStandardDirectoryToTable(RootDirectory directory, ref List<BaseUndoRedo> operationList, ref List<string> detailList, MsiTable dirTable)
        {
            if (directory == null)
                return;

            var dirRow = dirTable.NewRow();
            dirRow[MsiStandardColumns.Directory.ToString()] = directory.DirecotryId;
            dirRow[MsiStandardColumns.DefaultDir.ToString()] = directory.DefaultDir;
            var parentDir = Msi.LookupMaps.DirectoryMap.Values.FirstOrDefault(x => x.MapItemId == directory.DirectoryParent);
            if (parentDir == null)
            {
                var parent = Msi.LookupConfig.RootDirectories;
                AddStandardDirectoryToTable(parent.FirstOrDefault(el => el.DirecotryId == directory.DirectoryParent), ref operationList, ref detailList, dirTable);
                dirRow[MsiStandardColumns.Directory_Parent.ToString()] = directory.DirectoryParent;
            }
            else
            {
                dirRow[MsiStandardColumns.Directory_Parent.ToString()] = parentDir.MapItemId;
            }

            var addRowOp = new AddRowOperation(dirRow);
            operationList.Add(addRowOp);
            detailList.Add(string.Format("Create Directory: {0}", directory.DirecotryId));
        }

        /// <summary>
        /// Makes a Directory row with id "dir" plus the 32 hex digits of a new GUID, parented to
        /// the tree item. Its name is "New Directory", with a number appended until no child has
        /// that name. The row is recorded in the table history, then applied. The parent is
        /// expanded and the new item is selected in edit mode.
        /// </summary>
        void CreateDirectory(object param)
        {
            var treeItem = param as DirectoryTreeItem;
            if (treeItem == null)
            {
                return;
            }

            MsiTable dirTable = Msi.Tables[MsiStandardTables.Directory.ToString()];
            if (dirTable == null) return;
            string pathToCreatedDir = treeItem.FullPathInTree;
            MsiRow row = dirTable.NewRow();
            string generedId = "dir" + Guid.NewGuid().ToString().Replace("-", string.Empty);
            row["Directory"] = generedId;
            row[MsiStandardColumns.Directory_Parent.ToString()] = treeItem.DirectoryId;
            string newDirName = "New Directory";
            // suffix is the length of the base name, 13, so Substring strips the previous number
            // each pass: "New Directory1" becomes "New Directory2".
            int suffix = newDirName.Length;
            int suffixInt = 0;
            while (treeItem.Children != null && treeItem.Children.FirstOrDefault(el => string.Equals(el.Name, newDirName)) != null)
            {
                suffixInt++;
                newDirName = newDirName.Substring(0, suffix) + suffixInt;
            }
            pathToCreatedDir = pathToCreatedDir + @"\" + newDirName;
            row["DefaultDir"] = Tordadex.MsiEditor.Helpers.Helper.GetComplexFileName(newDirName);

            var addRowOp = new AddRowOperation(row);
            dirTable.UndoRedoHistory.Do(addRowOp);
            addRowOp.Do();

            treeItem.IsExpanded = true;

            // A parent without a Children collection gets no selection, because there is no item
            // to find.
            if (treeItem.Children == null) return;
            
            SelectCreatedDirectory(pathToCreatedDir);
        }

        /// <summary>
        /// Finds the item by its full tree path, selects it, and puts non-system folders into edit
        /// mode so the user can type a name. Returns null when the path is not in the tree.
        /// </summary>
        TreeItemBase SelectCreatedDirectory(string itemPath)
        {
            var createdDir = TreeItemBase.FindTreeItem(DirectoryTree, itemPath) as DirectoryTreeItem;
            if (createdDir == null)
            {
                return null;
            }

            TreeItemBase.SelectItemInTree(DirectoryTree, createdDir);

            if (!createdDir.IsSystemFolder)
                createdDir.IsInEdit = true;

            return createdDir;
        }

        /// <summary>
        /// Adds one Registry row under the tree key and creates the Registry table first when it is
        /// missing. The component is the one given, or one reused from an existing entry under the
        /// key with the same root. Failing both, a new component is created and linked to a
        /// feature, and all rows are applied as one grouped operation. Any exception ends the
        /// method silently, without recording the operations.
        /// </summary>
        public void AddRegistryValue(RegistryTreeItem treeKey, string name, string value, string component,
                                     string key = null)
        {
            AddRowOperation SetFeatureComponentAddOp = null;
            AddRowOperation SetComponentAddOp = null;
            MsiRow featureComponentRow = null;
            try
            {
                if (treeKey == null) return;

                var registryTable = Msi.Tables[MsiStandardTables.Registry.ToString()];
                if (registryTable == null)
                    registryTable = Msi.AddPredefinedTable(MsiStandardTables.Registry);
                var registryRow = registryTable.NewRow();
                // The registry id has the form "reg" plus 32 hex digits. It is also reused as the
                // new component's name and KeyPath.
                var registryId = "reg" + Guid.NewGuid().ToString().Replace("-", string.Empty);
                registryRow[MsiStandardColumns.Registry.ToString()] = registryId;
                registryRow[MsiStandardColumns.Root.ToString()] = (short)treeKey.RegistryHive;
                // With no explicit key, the hive name and the backslash after it are cut from the
                // tree path: "<hive>\Software\Vendor" gives "Software\Vendor". A path without a
                // backslash, the hive itself, gives an empty key.
                if (key == null)
                    key = treeKey.FullPathInTree.Contains('\\')
                              ? treeKey.FullPathInTree.Substring(treeKey.RegistryHive.ToString().Length + 1)
                              : string.Empty; //remove hive name and slash
                registryRow[MsiStandardColumns.Key.ToString()] = key;
                registryRow[MsiStandardColumns.Name.ToString()] = name;
                registryRow[MsiStandardColumns.Value.ToString()] = value;

                if (!string.IsNullOrEmpty(component))
                {
                    registryRow[MsiStandardColumns.Component_.ToString()] = component;
                }
                else
                {
                    // Reuses the component of a registry entry found under this key, but only if
                    // its Root matches the tree key's hive.
                    var existRegistryKey =
                        treeKey.FindMapItemsInSubKeys().FirstOrDefault(el => (short)el.CurrentMsiRow["Root"] == (short)treeKey.RegistryHive);
                    if (existRegistryKey != null)
                    {
                        registryRow[MsiStandardColumns.Component_.ToString()] = existRegistryKey.CurrentMsiRow[MsiStandardColumns.Component_.ToString()];
                    }
                    else
                    {
                        var componentTable = Msi.Tables[MsiStandardTables.Component.ToString()];
                        var componentRow = componentTable.NewRow();
                        componentRow[MsiStandardColumns.Component.ToString()] = registryId;
                        // ComponentId is a new GUID in braces and upper case. The new component
                        // sits in TARGETDIR with Attributes 4 and is keyed on the registry row.
                        componentRow[MsiStandardColumns.ComponentId.ToString()] = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
                        componentRow[MsiStandardColumns.Directory_.ToString()] = "TARGETDIR";
                        componentRow[MsiStandardColumns.Attributes.ToString()] = (short)4;
                        componentRow[MsiStandardColumns.KeyPath.ToString()] = registryId;

                        SetComponentAddOp = new AddRowOperation(componentRow);

                        var featureTable = Msi.Tables[MsiStandardTables.Feature.ToString()];
                        // Features are sorted by ascending Level, so the FirstOrDefault calls
                        // below prefer the lowest level.
                        var featureRows =
                            featureTable.Rows.Cast<MsiRow>().OrderBy(
                                el => (short)el[MsiStandardColumns.Level.ToString()]).ToList();
						// Prefers the lowest-level enabled top-level feature (Level > 0, empty
						// Feature_Parent), then any enabled feature, then the lowest-level
						// feature. With no features, no FeatureComponents row is made.
						var featureRow =
							featureRows.FirstOrDefault(
								el =>
								(short)el[MsiStandardColumns.Level.ToString()] > 0 &&
								string.IsNullOrEmpty(el[MsiStandardColumns.Feature_Parent.ToString()].ToString()))
							??
							featureRows.FirstOrDefault(el => (short)el[MsiStandardColumns.Level.ToString()] > 0)
							??
							featureRows.FirstOrDefault();

                        if (featureRow != null)
                        {
                            var featureComponentTable =
                                Msi.Tables["FeatureComponents"];
                            featureComponentRow = featureComponentTable.NewRow();
                            featureComponentRow[MsiStandardColumns.Feature_.ToString()] =
                                featureRow[MsiStandardColumns.Feature.ToString()];
                            featureComponentRow[MsiStandardColumns.Component_.ToString()] = registryId;
                            SetFeatureComponentAddOp = new AddRowOperation(featureComponentRow);
                        }
                        registryRow[MsiStandardColumns.Component_.ToString()] = registryId;
                    }
                }

                var addOp = new AddRowOperation(registryRow);

                // Order in the group: the component row, the registry row, then the feature link
                // when one exists. All of them undo and redo as one step.
                if (SetComponentAddOp != null)
                {
                    var operations = new List<BaseUndoRedo>
                        {
                            SetComponentAddOp,
                            addOp
                        };
                    var details = new List<string>
                        {
                            string.Format("Registry: {0}", registryId),
                            string.Format("Component: {0}", registryId)
                        };
                    if (SetFeatureComponentAddOp != null)
                    {
                        operations.Add(SetFeatureComponentAddOp);
                        details.Add(string.Format("FeatureComponents: {0}; {1}",
                                                  featureComponentRow[0], registryId));
                    }

                    var groupOp = new GroupOperation(operations,
                                                     Msi,
                                                     string.Format("Create Registry Key '{0}'. Suboperations:",
                                                                   key), MsiStandardTables.Registry.ToString(),
                                                     details);

                    registryTable.UndoRedoHistory.Do(groupOp);
                    groupOp.Do();
                }
                else
                {
                    registryTable.UndoRedoHistory.Do(addOp);
                    addOp.Do();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Picks "newKey", "newKey1", "newKey2" and so on, until no child has that name. A registry
        /// row with Name "+" and no value is added under the new key path, reusing
        /// AddRegistryValue's component handling. Then the new child is looked up by name; if it is
        /// already in the tree, it is selected and put into edit mode.
        /// </summary>
        void CreateRegistryKey(object param)
        {
            var treeItem = param as RegistryTreeItem;
            if (treeItem == null) return;

            string newKeyName = "newKey";
            int suffix = newKeyName.Length;
            int suffixInt = 0;
            while (
                treeItem.Children != null &&
                treeItem.Children.FirstOrDefault(el => string.Equals(el.Name, newKeyName)) != null)
            {
                suffixInt++;
                newKeyName = newKeyName.Substring(0, suffix) + suffixInt;
            }

            // Removing the hive name leaves either an empty string or a path that starts with a
            // backslash. Substring(1) drops that backslash: "<hive>\Software" gives
            // "Software\newKey", and the hive itself gives "newKey".
            string createdKeyAdress = treeItem.FullPathInTree.Substring(treeItem.RegistryHive.ToString().Length);
            string registryKeyName = createdKeyAdress.Length == 0 ?
                    newKeyName
                    :
                    createdKeyAdress.Substring(1) + @"\" + newKeyName;
            AddRegistryValue(treeItem, "+", null, null, registryKeyName); //create new key and select it
            var createdTreeItem =
                treeItem.Children.FirstOrDefault(el => string.Equals(el.Name, newKeyName));

            if (createdTreeItem != null)
            {
                createdTreeItem.IsSelected = true;
                createdTreeItem.IsInEdit = true;
            }
        }

        /// <summary>
        /// The removal runs inside Helper.AsyncBusyAction, which also gates the Can* predicates
        /// that check IsBusy.
        /// </summary>
        void DeleteRegistryKey(object param)
        {
            var treeItem = param as RegistryTreeItem;
            if (treeItem == null) return;

			Helper.AsyncBusyAction(treeItem.DeleteLinkedMapItems);
        }

        /// <summary>
        /// Hive roots (Depth 0) cannot be renamed. Edit mode is entered with the cancel flag
        /// cleared, so a later commit is not treated as a cancel.
        /// </summary>
        void RenameRegistryKey(object param)
        {
            var treeItem = param as RegistryTreeItem;
            if (treeItem != null && treeItem.Depth > 0)
            {
                treeItem.IsInEdit = true;
                treeItem.IsCancelEdit = false;
            }
        }

        bool CanRenameDirectory()
        {
            return !(Msi.LookupHelper == null)
                   && Msi.LookupHelper.IsLoaded == true
                   && Msi.IsReadOnlyMode == false
				   && !GeneralConfig.MainWindowViewModel.IsBusy;
        }

        /// <summary>
        /// System folders are never put into edit mode, even when the command is enabled.
        /// </summary>
        void RenameDirectory(object param)
        {
            var treeItem = param as DirectoryTreeItem;
            if (treeItem != null && !treeItem.IsSystemFolder)
            {
                treeItem.IsInEdit = true;
                treeItem.IsCancelEdit = false;
            }
        }

        /// <summary>
        /// IsCancelEdit is set before IsInEdit goes false, so whatever reacts to the end of editing
        /// already sees the cancel flag.
        /// </summary>
        void CancelRenameRegistryKey(object param)
        {
            var treeItem = param as RegistryTreeItem;
            if (treeItem != null && treeItem.Depth > 0)
            {
                treeItem.IsCancelEdit = true;
                treeItem.IsInEdit = false;
            }
        }

        void CancelRenameDirectory(object param)
        {
            var treeItem = param as DirectoryTreeItem;
            if (treeItem != null && !treeItem.IsSystemFolder)
            {
                treeItem.IsCancelEdit = true;
                treeItem.IsInEdit = false;
            }
        }

        bool CanRenameFeatureComponent()
        {
            return !(Msi.LookupHelper == null)
                   && Msi.LookupHelper.IsLoaded == true
                   && Msi.IsReadOnlyMode == false
				   && !GeneralConfig.MainWindowViewModel.IsBusy;
        }

        /// <summary>
        /// Only Component and Feature items can be renamed. Other tree item types ignore the
        /// command.
        /// </summary>
        void RenameFeatureComponent(object param)
        {
            var treeItem = param as TreeItemBase;
            if (treeItem != null)
            {
                if (treeItem.TreeItemType == TreeItemType.Component
                    || treeItem.TreeItemType == TreeItemType.Feature)
                {
                    treeItem.IsInEdit = true;
                    treeItem.IsCancelEdit = false;
                }
            }
        }


		/// <summary>
		/// Stores a reference to a file chosen in a dialog into a binary cell. The file is opened
		/// for exclusive reading only to check that it can be opened, and is closed again at once
		/// in the finally block. Its contents are not read here: the cell gets an MsiBinary holding
		/// the path and length. An IOException shows a notification and leaves the cell unchanged.
		/// </summary>
		void LoadBinaryFromFile(object parameter)
		{
			var cellParam = parameter as CellParameters;
			
			if (cellParam == null) { return; }

			var dialog = new OpenFileDialog
			{
					Filter = "All files (*.*)|*.*"
			};

			bool? showResult = dialog.ShowDialog();

			if (showResult == false || showResult == null) { return; }

			var msiTable = Msi.Tables[cellParam.TableName];

			if (msiTable == null) { return; }

			var fileInfo = new FileInfo(dialog.FileName);
			FileStream fileStream = null;

			try
			{
				// FileShare.None makes the open fail when another process has the file open. That
				// failure arrives as IOException, which is caught below.
				fileStream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.None);
			}
			catch (IOException exception)
			{
				NotificationSupervisor.ShowCommonNotification(TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorBinaryReading"), exception.Message, IconType.Error, false);
				return;
			}
			finally
			{
				if (fileStream != null) { fileStream.Close(); }
			}
			msiTable.Rows[cellParam.RowIndex][cellParam.ColumnName] = new MsiBinary
			{
				FilePath = dialog.FileName,
				Size = fileInfo.Length
			};
		}

		/// <summary>
		/// The dialog is pre-filled from the row's Name column: the name without extension, or
		/// "file" when that is empty. The extension becomes DefaultExt and chooses the filter.
		/// Example: "setup.DLL" gives ".DLL", which lowercases to ".dll" and selects index 5. The
		/// document writes the bytes itself, and an IOException is reported as a notification.
		/// </summary>
		void SaveBinaryToFile(object parameter)
		{
			var cellParam = parameter as CellParameters;

			if (cellParam == null) { return; }

			var fileExtension = string.Empty;
			var row = Msi.Tables[cellParam.TableName].Rows[cellParam.RowIndex];
			var fileExtFromName = Path.GetExtension(row["Name"].ToString());
			var fileNameWithoutExt = Path.GetFileNameWithoutExtension(row["Name"].ToString());

			if (string.IsNullOrEmpty(fileNameWithoutExt))
			{
				fileNameWithoutExt = "file";
			}

			if (!string.IsNullOrEmpty(fileExtFromName)) { fileExtension = fileExtFromName; }

			var dialog = new SaveFileDialog
			{
				FileName = fileNameWithoutExt,
				DefaultExt = fileExtension,
				Filter =
						"All files(*.*)|*.*|Executable files(*.exe)|*.exe|VBScript file(*.vbs)|*.vbs|JScript file(*.js)|*.js|Dynamic library(*.dll)|*.dll|Icon file(*.ico)|*.ico"
			};


			// FilterIndex is 1-based and follows the order of the pairs in Filter. An unknown
			// extension selects "All files".
			if (!string.IsNullOrEmpty(fileExtension))
			{
				switch (fileExtension.ToLower())
				{
					case ".exe":
						dialog.FilterIndex = 2;
						break;
					case ".vbs":
						dialog.FilterIndex = 3;
						break;
					case ".js":
						dialog.FilterIndex = 4;
						break;
					case ".dll":
						dialog.FilterIndex = 5;
						break;
					case ".ico":
						dialog.FilterIndex = 6;
						break;
					default:
						dialog.FilterIndex = 1;
						break;
				}
			}

			
			bool? showResult = dialog.ShowDialog();

			if (showResult == false || showResult == null) { return; }

			try
			{
				Msi.SaveBinaryToFile(cellParam.TableName, cellParam.RowIndex, cellParam.ColumnName, dialog.FileName);
			}
			catch (IOException exception)
			{
				NotificationSupervisor.ShowCommonNotification(TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorBinaryWriting"), exception.Message, IconType.Error, false);
			}
		}

        void ChangeControlsVisibility(object parameter)
        {
            IsGridAndStatusVisible = IsGridAndStatusVisible == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible; 
        }

        void UpdateMsiStatus(string status)
        {
            StatusInfo = status;
        }

        /// <summary>
        /// Both code generators write a new upper-case GUID in braces into the Value column of the
        /// Property row with the given key.
        /// </summary>
        void GenerateProductCode(object param)
        {
            string productCode = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
            Helper.SetCellText(this, "Property", "ProductCode", "Value", productCode, true);
        }

        void GenerateUpgradeCode(object param)
        {
            string productCode = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
            Helper.SetCellText(this, "Property", "UpgradeCode", "Value", productCode, true);
        }

        /// <summary>
        /// Raises the notification only when the cache has not been built or its count differs from
        /// the document's. A same-size change produces no notification.
        /// </summary>
        internal void UpdateIceValidationResults()
        {
            if (iceValidationResultExts != null && Msi.IceValidationResults.Count == iceValidationResultExts.Count)
            {
                return;
            }
            OnPropertyChanged("IceValidationResults");
        }

        /// <summary>
        /// Table-list changes reported during validation leave IsChanged as it is. Otherwise the
        /// flag is copied from the sending document.
        /// </summary>
        void OnTableListChanged(object sender, TableListChangedEventArgs e)
        {
            if (!Msi.IsValidating)
                IsChanged = ((Msi)sender).IsChanged;
        }

        /// <summary>
        /// Does nothing once the application is gone. A status equal to the translated
        /// ComparingError text also shows an error notification. Every status is posted to
        /// StatusInfo at DataBind priority, so events from background threads update the UI safely.
        /// </summary>
        void OnMsiStatusChanged(string status)
        {

            if (Application.Current == null)
            {
                return;
            }
			
			if (status.Equals(TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ComparingError")))
			{
			    DispatcherHelper.CheckBeginInvokeOnUI(
				    () => NotificationSupervisor.ShowCommonNotification(TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("MessageTitleError"),
				                                                        TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ComparingError"),
				                                                        IconType.Error, false));
			}

            if (Application.Current.Dispatcher != null)
            {
                Application.Current.Dispatcher.BeginInvoke(
                DispatcherPriority.DataBind,
                new Action<string>(UpdateMsiStatus), status);
            }
        }

        /// <summary>
        /// Posts UpdateIceValidationResults at DataBind priority, so the count check and the
        /// notification run on the UI thread.
        /// </summary>
        void OnIceValidationResultsChanged(Msi sender)
        {
            if (Application.Current == null) { return; }
            if (Application.Current.Dispatcher != null)
            {
                Application.Current.Dispatcher.BeginInvoke(
                DispatcherPriority.DataBind,
                new Action(UpdateIceValidationResults));
            }
        }

        void OnTableAdded(object sender, EventArgs e)
        {
            IsChanged = true;
        }

        /// <summary>
        /// Replaces the bound tree on the UI thread. StandartFolderList is assigned a deferred
        /// query, not a list, so IsExistInCurrentMsi is checked again on each enumeration. That
        /// keeps the Add Standard Folder choices current.
        /// </summary>
        void OnDirectoryMapsUpdated(object sender, EventArgs e)
        {
            if (Msi != null
                    && Msi.LookupMaps != null
                    && Msi.LookupMaps.DirectoryMap != null
                    && Msi.LookupMaps.DirectoryMap.DirectoryTree != null)
            {

                Action action = () =>
                    {
                        DirectoryTree = Msi.LookupMaps.DirectoryMap.DirectoryTree;
                        StandartFolderList =
                            Msi.LookupConfig.RootDirectories.Where(el => !el.IsExistInCurrentMsi).OrderBy(
                                x => x.DirecotryId);
                    };
				DispatcherHelper.CheckBeginInvokeOnUI(action);                    
            }
        }

        /// <summary>
        /// Handles three cases. A rebuild request with maps present replaces FeatureTree and clears
        /// the selection when the tree is empty. Missing maps or missing update data only re-raise
        /// the selection. Otherwise, each updated component item that asks for it has its tree
        /// item's children deselected and its Children re-raised.
        /// </summary>
        void OnFeatureMapsUpdated(object sender, UpdateEventArgs e)
        {
            if (Msi != null
                       && Msi.LookupMaps.FeatureMap != null
                       && Msi.LookupMaps.DirectoryMap.DirectoryTree != null

                       && e.RebuildTree == true)
            {
                Action action = () =>
                    {
                        FeatureTree = Msi.LookupMaps.FeatureMap.FeatureTree;
                        if (FeatureTree == null || !FeatureTree.Any())
                        {
                            SelectedItemInFeatureComponentTree = null;
                        }
                    };
                DispatcherHelper.CheckBeginInvokeOnUI(action);
            }
            else if (Msi == null || Msi.LookupMaps == null || Msi.LookupMaps.FeatureMap == null || Msi.LookupMaps.FeatureMap.UpdatedComponentTreeItems == null)
            {
                OnPropertyChanged("SelectedItemInFeatureComponentTree");
            }
            else
            {
                foreach (var el in Msi.LookupMaps.FeatureMap.UpdatedComponentTreeItems)
                {
                    if (el.NeedToUpdateCurrentComponentTreeItem)
                    {
                        var treeItem = TreeItemBase.FindTreeItem(FeatureTree, el.FullPathInTree, false);
                        treeItem.Children.ForEach(el2 => el2.IsSelected = false);
                        el.OnPropertyChanged("Children");
                    }
                }
            }
        }

        /// <summary>
        /// Copies the map's tree into a new collection on the UI thread. When nothing is selected,
        /// the first hive is marked selected so the grid has a key to show.
        /// </summary>
        void OnRegistryMapsUpdated(object sender, EventArgs e)
        {
            if (Msi != null
                    && Msi.LookupMaps != null
                    && Msi.LookupMaps.RegistryMap != null
                    && Msi.LookupMaps.RegistryMap.RegistryTree != null)
            {
                Action action = () =>
                    {
                        RegistryTree = new ObservableCollection<RegistryTreeItem>(Msi.LookupMaps.RegistryMap.RegistryTree);
                        if (SelectedRegistryInTree == null && RegistryTree.Count > 0)
                        {
                            RegistryTree.FirstOrDefault().IsSelected = true;
                        }
                    };
                  DispatcherHelper.CheckBeginInvokeOnUI(action);                    
            }
        }


		/// <summary>
		/// Copies the shortcut list on the UI thread, so ShortcutList never shares the map's own
		/// list.
		/// </summary>
		void OnShortcutUpdated(object sender, EventArgs e)
        {
            if (Msi != null && Msi.LookupMaps != null)
            {
                Action action = () =>
                {
                    ShortcutList =
                        new ObservableCollection<ShortcutItem>(Msi.LookupMaps.ShortCutItemList);
                };
                DispatcherHelper.CheckBeginInvokeOnUI(action);                    
            }
        }

        /// <summary>
        /// An empty target table first turns on ShowEmptyTables so it can appear. With no row and
        /// the table already selected, only the editor tab switches. Otherwise the table's
        /// DefaultView is flagged with NeedToSelectTablesTab and the selection runs through
        /// MsiSelectTable. The tab is switched here directly only when the table was already
        /// selected.
        /// </summary>
        public void SelectTableAndRowAndJumpToTablesTab(MsiTable tableToSelect, MsiRow row)
        {
            if (tableToSelect.IsEmpty)
            {
                ShowEmptyTables = true;
            }
            var prevSelectedTableName = GetSelectedTableName();
            if (row == null && prevSelectedTableName == tableToSelect.TableName)
            {
                //no changes in data grid, just back to tables
                GeneralConfig.MainWindowViewModel.SelectedTabType = EditorTabType.TablesTab;
                return;
            }

            tableToSelect.DefaultView.NeedToSelectTablesTab = true;
            MsiSelectTable(tableToSelect, row, null);


            if (prevSelectedTableName == tableToSelect.TableName)
            {
                GeneralConfig.MainWindowViewModel.SelectedTabType = EditorTabType.TablesTab;
            }
        }

        void CancelRenameFeatureComponent(object param)
        {
            var treeItem = param as TreeItemBase;
            if (treeItem != null)
            {
                treeItem.IsCancelEdit = true;
                treeItem.IsInEdit = false;
            }
        }

        bool CanCancelRenameFeatureComponent()
        {
            return true;
        }

        bool CanRenameRegistryKey()
        {
            return !(Msi.LookupHelper == null)
                   && Msi.LookupHelper.IsLoaded == true
                   && Msi.IsReadOnlyMode == false
				   && !GeneralConfig.MainWindowViewModel.IsBusy;
        }

        /// <summary>
        /// Hive roots (Depth 0) cannot be deleted, and a registry item has to be selected.
        /// </summary>
        bool CanDeleteRegistryKey()
        {
            return !(Msi.LookupHelper == null)
                   && Msi.LookupHelper.IsLoaded == true
                   && Msi.IsReadOnlyMode == false
                   && SelectedRegistryInTree != null
				   && !GeneralConfig.MainWindowViewModel.IsBusy
                   && SelectedRegistryInTree.Depth > 0;
        }

        /// <summary>
        /// Builds on CanEditDirectoryInTree and adds two more conditions: a non-system selected
        /// directory and an idle main window.
        /// </summary>
        bool CanRemoveDirectoryInTree()
        {
            return CanEditDirectoryInTree()
                   && SelectedDirectoryInTree != null
                   && !SelectedDirectoryInTree.IsSystemFolder
				   && !GeneralConfig.MainWindowViewModel.IsBusy;
        }

        void RemoveDirectory(object param)
        {
            var treeItem = param as DirectoryTreeItem;
            if (treeItem == null) return;
            Helper.AsyncBusyAction(treeItem.DeleteLinkedMapItems);
        }

        bool CanEditDirectoryInTree()
        {
            return DirectoryTree != null
                   && DirectoryTree.Count > 0
                   && CanCreateSubItemInTree();
        }

        bool CanCreateSubItemInTree()
        {
            return !(Msi.LookupHelper == null)
                   && Msi.LookupHelper.IsLoaded == true
                   && Msi.IsReadOnlyMode == false;
        }

        bool CanUseAddStandardFolder()
        {
            return StandartFolderList != null && StandartFolderList.Any();
        }

        #region DataChangedHandlers

        /// <summary>
        /// Handles the document's SelectTable event and direct calls. Nothing happens until the
        /// tables tab has a selected table name, and then even Msi.SelectedTable is not updated.
        /// The target table's layout is refreshed when it is already shown. Without a row and
        /// column only the table is selected; otherwise the row is found by its keys and index. The
        /// name is finally stored in Msi.SelectedTable.
        /// </summary>
        public void MsiSelectTable(MsiTable sender, MsiRow row, MsiColumn column)
        {
            if (sender != null)
            {
				if (string.IsNullOrEmpty(TablesTab.SelectedTableName))
				{
					return;
				}
                if (TablesTab.SelectedTableName.Equals(sender.TableName))
                {
                    sender.UpdateLayout();
                }

                if (row == null && column == null)
                {
                    SelectTableByName(sender.TableName);
                }
                else
                {
                    // Primary key values are turned into strings for the lookup. A
                    // FeatureComponents row keyed (F1, C1) gives ["F1", "C1"].
                    string[] keys = new string[row.Keys.Length];
                    for (int i = 0; i < row.Keys.Length; i++)
                    {
                        keys[i] = row.Keys[i].ToString();
                    }

                    if (column != null)
                    {
                        SelectTableRow(sender.TableName, keys, column.ColumnName, row.IndexOf);
                    }
                    else
                    {
                        SelectTableRow(sender.TableName, keys, null, row.IndexOf);
                    }
                }
            }

            if (sender != null)
            {
                Msi.SelectedTable = sender.TableName;
            }
        }

        #endregion
        internal void SetIsMsiChanged(bool p)
        {
            IsChanged = p;
        }

        /// <summary>
        /// Once loading completes, bindings re-read the three custom tables and CompletelyLoaded.
        /// </summary>
        public void OnMsiCompletelyLoaded(object sender, EventArgs e)
        {
            OnPropertyChanged("FileSystemCustomTable");
            OnPropertyChanged("RegistryCustomTable");
            OnPropertyChanged("PropertyCustomTable");
            OnPropertyChanged("CompletelyLoaded");
        }
        /// <summary>
        /// After a lookup update, bindings re-read the custom tables and LookupMaps, which stays
        /// null until the maps are loaded.
        /// </summary>
        public void OnLookupsUpdated(object sender, EventArgs e)
        {
            OnPropertyChanged("FileSystemCustomTable");
            OnPropertyChanged("RegistryCustomTable");
            OnPropertyChanged("PropertyCustomTable");
            OnPropertyChanged("LookupMaps");
        }

        public string FirstAppliedTransfrom { get; set; } //изначально используется для смены msi-файла

        public string PathToSaveTransform { get; set; } //путь для сохранения трансформа

        /// <summary>
        /// Each handler is removed before it is added, so repeated Reload calls keep exactly one
        /// subscription per history event.
        /// </summary>
        public void UpdateEvents()
        {
            Msi.UndoRedoHistory.OperationAdded -= UndoRedoHistoryOperationAdded;
            Msi.UndoRedoHistory.OperationAdded += UndoRedoHistoryOperationAdded;

            Msi.UndoRedoHistory.OperationReload -= UndoRedoHistoryOperationReload;
            Msi.UndoRedoHistory.OperationReload += UndoRedoHistoryOperationReload;

            Msi.UndoRedoHistory.OperationChanged -= UndoRedoHistoryOperationChanged;
            Msi.UndoRedoHistory.OperationChanged += UndoRedoHistoryOperationChanged;
        }
    }
}
