/*
 * Drives a window that stages files, folders, INI files and shortcuts for insertion into a loaded
 * MSI package, then writes them as one undoable operation. Selecting files or a folder builds
 * FileInfoContainer and DirectoryInfoContainer objects, runs INI and .lnk files through their own
 * handlers, and lets ComponentManager group the remaining files into components, all kept in lists
 * shared across the window. Binding lists for directories and components merge the package's
 * directory map with staged entries, which carry a leading "*" to mark them as new. Changing
 * Directory, the INI mode or the compression choice rewrites the staged containers in place.
 * SaveFiles packs everything into an InfoContainer for BuildOperations and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using Tordadex.Common.Logging;
using Tordadex.MsiEditor.FileOperations;
using Tordadex.MsiEditor.FileOperations.Shortcuts;
using Tordadex.MsiEditor.Lookup;
using Tordadex.MsiEditor.Lookup.LookupMaps;
using Tordadex.MsiEditor.UndoRedo;
using Tordadex.MsiEditor.Wpf.Commands;
using Tordadex.MsiEditor.Wpf.Licensing;
using Tordadex.MsiEditor.Wpf.Notifications;
using Microsoft.Win32;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    /// <summary>
    /// This class manages the bindings and the logic for AddFileWPF view.
    /// </summary>
    [SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1650:ElementDocumentationMustBeSpelledCorrectly", Justification = "Reviewed. Suppression is OK here.")]
    [SuppressMessage("StyleCop.CSharp.ReadabilityRules", "SA1126:PrefixCallsCorrectly", Justification = "Reviewed. Suppression is OK here.")]
    public class AddFilesViewModel : ViewModelBase
    {
        #region Const variables
        /// <summary>
        /// Const parameters for special item names. 
        /// Using "for each root and each files" collection types.
        /// </summary>
        #region Special collection const names
        private const string SpecialIniFileComponent = "IniFile";
        #endregion

        /// <summary>
        /// Const parameters for special table names.
        /// Using "for root and each check" and for other disk operations with Tables.
        /// </summary>
        #region Special table const names
        private const string SpecialTableMediaName = "Media";
        /// <summary>
        /// Used as a table-name constant and, in ProcessLnkFiles, as the name of the component that
        /// collects shortcuts.
        /// </summary>
        private const string SpecialTableShortcuts = "Shortcuts";
        private const string SpecialTableDirectory = "Directory";
        private const string SpecialTableComponent = "Component";
        private const string SpecialTableFeature = "Feature";
        private const string SpecialTableFile = "File";
        #endregion

        /// <summary>
        /// Const parameters for special cell names.
        /// </summary>
        #region Special tables columns
        private const string SpecialColumnDirectoryParent = "Directory_Parent";
        /// <summary>
        /// DefaultDir cell of a Directory row; GetCurrentFolderObject stores it as
        /// ExitingFolderName for folders that already exist in the package.
        /// </summary>
        private const string SpecialColumnDefaultDir = "DefaultDir";
        /// <summary>
        /// Cabinet values starting with "#" name a cabinet stored inside the package as a stream,
        /// and the compression defaults skip those rows.
        /// </summary>
        private const string SpecialColumnCabinet = "Cabinet";
        private const string SpecialColumnDiskId = "DiskId";
        /// <summary>
        /// LastSequence is read with int.Parse, so a non-numeric cell throws while the compression
        /// defaults are computed.
        /// </summary>
        private const string SpecialColumnLastSequence = "LastSequence";
        /// <summary>
        /// Feature Level, read by SetDefaultFeature to pick the lowest non-zero level.
        /// </summary>
        private const string SpecialColumnLevel = "Level";
        #endregion
        #endregion

        #region Fields
        private Command addSubfolderCommand;
        private Command cancelCommand;        
        private ObservableCollection<SpecialLookupCollectionItem> components;
        private Command deleteSelectedItemCommand;
        private ObservableCollection<SpecialLookupCollectionItem> directories;
        /// <summary>
        /// Every DirectoryInfoContainer staged in this window, both selected targets and folders
        /// found by ProcessFolderSubTree; looked up by KeyName and filtered into the InfoContainer
        /// on save.
        /// </summary>
        private List<DirectoryInfoContainer> directoriesManager;
        private string directory;
        private string feature;
        /// <summary>
        /// Rows currently selected in the file grid; filled by SelectionChanged and read by delete
        /// and by multi-row component edits.
        /// </summary>
        private List<FileInfoContainer> fileSelectedItems;
        /// <summary>
        /// Holds one of the translated keys of IniFileStates, not the enum value itself.
        /// </summary>
        private string iniTreatement;
        /// <summary>
        /// Parsed INI files waiting to be written as IniFile table entries; created lazily by
        /// PrepareRequiredManagers.
        /// </summary>
        private List<IniFile> iniman;
        private bool isIniAsFile;
        private bool isIniAsTable;
        /// <summary>
        /// Set when an INI file fails validation and cleared once ShowAdditionalInformation has
        /// reported it.
        /// </summary>
        private bool isBrokenIniPresent;
        /// <summary>
        /// Shortcuts read from selected .lnk files, handed to the save step as
        /// InfoContainer.Shortcuts.
        /// </summary>
        private List<ShellLink> lnkman;
        private Msi msi;
        private Command newDirectoryCommand;
        private Command newFeatureCommand;
        private Command saveFilesCommand;
        private Command selectFilesCommand;
        /// <summary>
        /// Translated key into CompressionStates; the Compression property indexes with it, so it
        /// must hold one of those keys.
        /// </summary>
        private string selectedCompression;
        private Command selectionChangedCommand;
        private Command updateBindingsCommand;
        private Visibility windowsVisibility;        
        private bool isFeatureWrong;        
        private bool isDirectoryWrong;
        /// <summary>
        /// Translated compression choices offered to the view; the Existing choice appears only
        /// when an external cabinet is present.
        /// </summary>
        private List<string> acceptedCompressionStates;
        private bool warningFolderParent;
        private bool enableAddFilesButton;
        /// <summary>
        /// Directory value before the latest change, used by UpdateComponentsDirectory to find
        /// files and folders bound to the old target.
        /// </summary>
        private string previousDirectory;
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="AddFilesViewModel"/> class.
        /// </summary>
        /// <param name="msi">An instance of loaded msi file</param>
        [SuppressMessage("StyleCop.CSharp.ReadabilityRules", "SA1126:PrefixCallsCorrectly", Justification = "Reviewed. Suppression is OK here.")]
        public AddFilesViewModel(Msi msi)
        {
            // The default setters below read CurrentMsi and the state dictionaries, so the package
            // must be assigned and FillStates run before them.
            CurrentMsi = msi;
            Files = new ObservableCollection<FileInfoContainer>();
            this.directoriesManager = new List<DirectoryInfoContainer>();
            FillStates();
            SetDefaultFeature();
            SetDefaultCompression();
            SetDefaultIni();

            // Without a loaded lookup helper no change events are wired, and the directory and
            // component lists stay null.
            if (!IsLookupHelperCanBeUsed)
            {
                return;
            }

            // Both events feed LookupsUpdated, which refreshes only the binding whose table
            // changed.
            msi.LookupMaps.OnMapsUpdated += LookupsUpdated;
            msi.LookupHelper.LookupStorage.OnLookupsUpdate += LookupsUpdated;
        }

        /// <summary>
        ///  Event that is raised when the edit/view window should be closed.
        /// </summary>
        public event EventHandler WindowClose;

        #region Interface properties      
        /// <summary>
        /// Gets or sets selected files for adding
        /// </summary>
        public string[] OpenFileNames { get; set; }

        /// <summary>
        /// Gets or sets command that should be executed after the window is shown.
        /// </summary>
        public Command ExecutedCommandOnShowForm { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether warning notification should be shown.
        /// </summary>
        public bool WarningFolderParent
        {
            get 
            { 
                return this.warningFolderParent; 
            }
            
            set
            {
                this.warningFolderParent = value;
                this.OnPropertyChanged("WarningFolderParent");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether Add button should be active.
        /// </summary>
        public bool EnableAddFilesButton
        {
            get 
            { 
                return this.enableAddFilesButton; 
            }

            set
            {
                this.enableAddFilesButton = value;
                this.OnPropertyChanged("EnableAddFilesButton");
            }
        }

        /// <summary>
        /// Gets Add Sub Folder Command
        /// </summary>
        public Command AddSubfolderCommand
        {
            get
            {
                // Commands are built on first access and reused; adding a subfolder shares the
                // CanSelectFiles guard, so a valid directory must be chosen first.
                return this.addSubfolderCommand ??
                       (this.addSubfolderCommand = new Command(param => this.SelectFolder(), param => this.CanSelectFiles()));
            }
        }

        /// <summary>
        /// Gets Cancel Command
        /// </summary>
        public Command CancelCommand
        {
            get
            {
                return this.cancelCommand ??
                       (this.cancelCommand = new Command(param => this.Cancel()));
            }
        }

        /// <summary>
        /// Gets command for upadting compression binding list
        /// </summary>
        public Command UpdateCompressionBinding
        {
            get
            {
                return this.updateBindingsCommand ?? (this.updateBindingsCommand = new Command(param => this.UpdateCompressionList()));
            }
        }

        /// <summary>
        /// Gets a list of available states for autocomplete
        /// </summary>
        public List<string> AcceptedCompressionStates
        {
            get
            {
                return this.acceptedCompressionStates;
            }
        }

        /// <summary>
        /// Gets or sets list of components containers
        /// </summary>
        public List<ComponentInfoContainer> ComponentInfoContainers { get; set; }

        /// <summary>
        /// Gets special collection for binding available components (new and existing in msi) for each selected file separately.
        /// The returning collection depends of a current directory in which user drops the files.
        /// </summary>
        public ObservableCollection<SpecialLookupCollectionItem> ComponentsList
        {
            get
            {
                // Recomputed on every read: UpdateSpecialCollection keeps the stored collection
                // and rebuilds it only when its expected size differs.
                this.components = this.UpdateSpecialCollection(
                    this.components,
                    ComponentInfoContainers,
                    SpecialLookupType.Component);
                return this.components;
            }
        }

        /// <summary>
        /// Gets current selected compression type
        /// </summary>
        public CompressionType Compression
        {
            get
            {
                // Throws KeyNotFoundException when SelectedCompression is not one of the
                // CompressionStates keys, since the indexer is used directly.
                return this.CompressionStates[this.SelectedCompression];
            }
        }

        /// <summary>
        /// Gets or sets a dictionary of possible compression states for an adding file
        /// </summary>
        public Dictionary<string, CompressionType> CompressionStates { get; set; }

        /// <summary>
        /// Gets or sets the current Msi object
        /// </summary>
        public Msi CurrentMsi
        {
            get { return this.msi; }
            private set { this.msi = value; }
        }        

        /// <summary>
        /// Gets Delete Selected Item Command
        /// </summary>
        public Command DeleteSelectedItemCommand
        {
            get
            {
                return this.deleteSelectedItemCommand ??
                       (this.deleteSelectedItemCommand = new Command(this.DeleteSelectedItem, this.CanUseDeleteSelectedItem));
            }
        }

        /// <summary>
        /// Gets special collection for binding all available directories from current msi.
        /// </summary>
        public ObservableCollection<SpecialLookupCollectionItem> Directories
        {
            get
            {                
                // Directory is captured before the rebuild and written back afterwards, so the
                // selected value is the same after the call; the setter skips the write when
                // nothing changed.
                var @dir = this.Directory;
                this.directories = this.UpdateSpecialCollection(this.directories, this.directoriesManager, SpecialLookupType.Directory);                                
                this.Directory = @dir;
                return this.directories;
            }
        }

        /// <summary>
        /// Gets full collection of folders and their relative paths for binding logic
        /// </summary>
        public ObservableCollection<SpecialLookupCollectionItem> BindingDirectories
        {
            get
            {
                if (IsLookupHelperCanBeUsed)
                {
                    // Unlike Directories, this lists only the package's directory map, pairing
                    // each key with its full target path, with no staged folders.
                    return new ObservableCollection<SpecialLookupCollectionItem>(this.msi.LookupMaps.DirectoryMap.Select(x => new SpecialLookupCollectionItem(x.Key, x.Value.FullTargetPath)));
                }                

                return null;
            }
        }

        /// <summary>
        /// Gets or sets selected directory for adding
        /// </summary>
        public string Directory
        {
            get
            {
                return this.directory;
            }

            set
            {
                // Null and unchanged values are ignored, so previousDirectory moves only on a real
                // change.
                if (value == null || value == this.directory)
                {
                    return;
                }

                // Saved before the overwrite so UpdateComponentsDirectory can find files still
                // bound to the old directory.
                this.previousDirectory = this.directory;
                this.directory = value;

                // Runs before the notification, so moved files and rebuilt target paths are in
                // place when the view re-reads the property.
                this.UpdateComponentsDirectory(value);

                this.OnPropertyChanged("Directory");
            }
        }        

        /// <summary>
        /// Gets or sets list of containers for existed in msi files
        /// </summary>
        public List<FileInfoContainer> ExistingFiles { get; set; }

        /// <summary>
        /// Gets or sets selected feature for adding
        /// </summary>
        public string Feature
        {
            get
            {
                return this.feature;
            }

            set
            {
                this.feature = value;
                this.OnPropertyChanged("Feature");
            }
        }

        /// <summary>
        /// Gets list of available features from loaded msi table
        /// </summary>
        public ObservableCollection<string> Features
        {
            get
            {
                var helper = this.CurrentMsi.LookupHelper;
                // Null when the lookup helper is missing or not loaded; CanSaveFiles checks for
                // that before searching it.
                return helper != null && helper.IsLoaded ? helper.LookupStorage[LookupCollectionType.Feature] : null;
            }
        }

        /// <summary>
        /// Gets or sets selected files in collection view
        /// </summary>
        public List<FileInfoContainer> FileSelectedItems
        {
            get { return this.fileSelectedItems; }
            set { this.fileSelectedItems = value; }
        }

        /// <summary>
        /// Gets or sets binding collection ob Files
        /// </summary>
        public ObservableCollection<FileInfoContainer> Files { get; set; }

        /// <summary>
        /// Gets or sets ini states
        /// </summary>
        public Dictionary<string, IniFileParsingType> IniFileStates { get; set; }

        /// <summary>
        /// Gets or sets ini treatment method type
        /// </summary>
        public string IniTreatement
        {
            get
            {
                return this.iniTreatement;
            }

            set
            {
                if (value == null || value == this.iniTreatement)
                {
                    return;
                }

                // UpdateIniTreatment receives the new key as an argument, so it can run before the
                // field is stored.
                this.UpdateIniTreatment(value);

                this.iniTreatement = value;
                this.OnPropertyChanged("IniTreatement");
            }
        }

        /// <summary>
        /// Gets cabinet if it's present or not
        /// </summary>
        public bool IsCabPresent
        {
            get
            {
                // Reads the package's summary information flag, not whether any Media row exists.
                return this.CurrentMsi.SummaryInformation.IsCompressed;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether user selected Ini As File option
        /// </summary>
        public bool IsIniAsFile
        {
            get
            {
                return this.isIniAsFile;
            }

            set
            {
                this.isIniAsFile = value;
                this.OnPropertyChanged("IsIniAsFile");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether user selected Ini As Table option
        /// </summary>
        public bool IsIniAsTable
        {
            get
            {
                return this.isIniAsTable;
            }

            set
            {
                this.isIniAsTable = value;
                this.OnPropertyChanged("IsIniAsTable");
            }
        }        

        /// <summary>
        /// Gets a value indicating whether media is possible to display or not
        /// </summary>
        public bool IsMediaEnabled
        {
            get
            {
                return this.IsCabPresent; 
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the window is showing or not
        /// </summary>
        public bool IsWindowShowing { get; set; }

        /// <summary>
        /// Gets Add new Directory entry in msi Command
        /// </summary>
        public Command NewDirectoryCommand
        {
            get
            {
                // Opens a row insert on the package's Directory table; the new row reaches the
                // Directories list through LookupsUpdated.
                return this.newDirectoryCommand ??
                       (this.newDirectoryCommand = new Command(_ => this.NewTableEntry("Directory")));
            }
        }

        /// <summary>
        /// Gets Add new Feature entry in msi Command
        /// </summary>
        public Command NewFeatureCommand
        {
            get
            {
                return this.newFeatureCommand ??
                       (this.newFeatureCommand = new Command(_ => this.NewTableEntry("Feature")));
            }
        }

        /// <summary>
        /// Gets Save Files Command
        /// </summary>
        public Command SaveFilesCommand
        {
            get
            {
                return this.saveFilesCommand ??
                       (this.saveFilesCommand = new Command(param => this.SaveFiles(), param => this.CanSaveFiles()));
            }
        }

        /// <summary>
        /// Gets Select Files Command
        /// </summary>
        public Command SelectFilesCommand
        {
            get
            {
                return this.selectFilesCommand ??
                       (this.selectFilesCommand = new Command(param => this.SelectFiles(), param => this.CanSelectFiles()));
            }
        }

        /// <summary>
        /// Gets or sets current selected index of compression type (binding)
        /// </summary>
        public string SelectedCompression
        {
            get
            {
                return this.selectedCompression;
            }

            set
            {
                this.selectedCompression = value;
                this.OnPropertyChanged("SelectedCompression");
            }
        }

        /// <summary>
        /// Gets Grid Selection Changed Command
        /// </summary>
        public Command SelectionChangedCommand
        {
            get
            {
                return this.selectionChangedCommand ??
                       (this.selectionChangedCommand = new Command(this.SelectionChanged));
            }
        }        

        /// <summary>
        /// Gets or sets a value indicating whether to show or not to show
        /// </summary>
        public Visibility WindowVisibility
        {
            get
            {
                return this.windowsVisibility;
            }

            set
            {
                this.windowsVisibility = value;
                this.OnPropertyChanged("WindowVisibility");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether Features combobox contains a selected value in itemssource.
        /// </summary>
        public bool IsFeaturesContainsAnError
        {
            get
            {
                return this.isFeatureWrong;
            }

            set
            {
                // Equal values return early, so PropertyChanged fires only on a real change even
                // though CanSaveFiles writes this on every query.
                if (this.isFeatureWrong == value)
                {
                    return;
                }

                this.isFeatureWrong = value;
                this.OnPropertyChanged("IsFeaturesContainsAnError");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether Directories combobox contains a selected value in itemssource.
        /// </summary>
        public bool IsDirectoriesContainsAnError
        {
            get
            {
                return this.isDirectoryWrong;
            }

            set
            {
                if (this.isDirectoryWrong == value)
                {
                    return;
                }

                this.isDirectoryWrong = value;
                this.OnPropertyChanged("IsDirectoriesContainsAnError");
            }
        }         

        /// <summary>
        /// Gets current Msi row for selected cabinet
        /// </summary>
        private MsiRow SelectedCabRow
        {
            get;
            set;
        }

        /// <summary>
        /// True only when a package is loaded and its lookup helper exists and has finished
        /// loading; guards every read of LookupMaps and LookupStorage here.
        /// </summary>
        private bool IsLookupHelperCanBeUsed
        {
            get
            {
                if (this.CurrentMsi == null)
                {
                    return false;
                }

                var lookupHelper = this.CurrentMsi.LookupHelper;

                return lookupHelper != null && lookupHelper.IsLoaded;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Applies a component chosen on one row to the rest of a multi-row selection; with one or
        /// no rows selected nothing changes.
        /// </summary>
        internal void UpdateComponents(string compName)
        {
            if (this.FileSelectedItems == null || this.FileSelectedItems.Count <= 1)
            {
                return;
            }

            // A leading "*" marks a staged component, so the files are flagged as not existing in
            // the package.
            var isNew = compName.StartsWith("*");

            // need to change selected files comnponent
            this.FileSelectedItems.Where(item => item.ComponentName != compName).ToList().ForEach(item =>
            {
                item.IsExisting = !isNew;
                item.ComponentName = compName;
            });
        }

        /// <summary>
        /// Returns null while lookups are unavailable; otherwise builds the collection once and
        /// rebuilds it when the expected size differs or forceUpdate is set.
        /// </summary>
        private ObservableCollection<SpecialLookupCollectionItem> UpdateSpecialCollection(ObservableCollection<SpecialLookupCollectionItem> collection, IEnumerable<BaseInfoContainer> typeManager, SpecialLookupType lookupType, bool forceUpdate = false)
        {
            if (!this.IsLookupHelperCanBeUsed)
            {
                return null;
            }

            if (collection == null)
            {
                collection = this.UpdateBindingList(null, lookupType, typeManager);
            }

            if (collection != null && typeManager != null)
            {
                // The base items come from the directory map whatever lookupType asks for, and are
                // counted here to predict the collection size.
                var countOfOriginalItems = this.msi.LookupMaps.DirectoryMap.Select(x => new SpecialLookupCollectionItem(x.Key, x.Value.FullTargetPath)).Count();
                // Example: 10 map entries and 2 staged containers give a collection of 12, since
                // staged entries are stored with a "*" and their bare KeyName never matches; a
                // third container makes the expected count 13, which differs from 12 and triggers
                // a rebuild.
                if ((countOfOriginalItems + typeManager.Where(el => collection.All(item => item.Text != el.KeyName)).LongCount() != collection.Count) || forceUpdate)
                {
                    collection = this.UpdateBindingList(collection, lookupType, typeManager);
                }
            }

            return collection;
        }

        /// <summary>
        /// Refills a given collection in place so existing bindings keep the same instance, or
        /// creates a new one when none is given.
        /// </summary>
        private ObservableCollection<SpecialLookupCollectionItem> UpdateBindingList(ObservableCollection<SpecialLookupCollectionItem> collection, SpecialLookupType lookupType, IEnumerable<BaseInfoContainer> infoContainers)
        {
            if (collection == null)
            {
                collection = new ObservableCollection<SpecialLookupCollectionItem>(this.msi.LookupMaps.DirectoryMap.Select(x => new SpecialLookupCollectionItem(x.Key, x.Value.FullTargetPath)));
            }
            else
            {
                collection.Clear();
                foreach (var col in this.msi.LookupMaps.DirectoryMap.Select(x => new SpecialLookupCollectionItem(x.Key, x.Value.FullTargetPath)))
                {
                    collection.Add(col);
                }
            }

            // An empty directory map leaves no base items, and then no staged entries are added
            // either.
            if (infoContainers == null || collection.Count == 0)
            {
                return collection;
            }

            foreach (var item in infoContainers)
            {
                var oldName = item.KeyName;
                // Containers whose KeyName already appears as a package entry are not listed a
                // second time.
                if (collection.Any(item2 => item2.Text == oldName))
                {
                    continue;
                }

                // Staged entries are shown with a "*" prefix; NormalizeName and the prefix
                // stripping in GetCurrentFolderObject and SetInfoContainer remove it again.
                var newname = "*" + item.KeyName;
                if (collection.Any(i2 => i2.Text == newname))
                {
                    continue;
                }

                // The container's InformationField becomes the item's info text; for components
                // ProcessFolder sets it to the translated new-component label.
                collection.Add(new SpecialLookupCollectionItem(newname, item.InformationField));
            }

            return collection;
        }

        private bool CanSaveFiles()
        {
            // Saving needs staged files, a feature, a directory, and an Add button not disabled by
            // the folder-parent warning.
            var can = this.Files != null
                   && this.Files.Count > 0
                   && !String.IsNullOrEmpty(this.Feature)
                   && !String.IsNullOrEmpty(this.Directory)
                   && this.EnableAddFilesButton;

            // Querying the command also updates both flags, so the bound indicators refresh
            // whenever the view asks whether saving is allowed.
            if (this.Directories != null)
            {
                // The flag is true when the typed directory matches an item of Directories; the
                // final check requires it to be true.
                this.IsDirectoriesContainsAnError = this.Directories.FirstOrDefault(item => item.Text == this.Directory) != null;
            }

            if (this.Features != null)
            {
                this.IsFeaturesContainsAnError = this.Features.FirstOrDefault(item => item == this.Feature) != null;
            }

            // When Directories or Features is null the flags keep their previous values and still
            // take part in this check.
            can = can && this.IsDirectoriesContainsAnError && this.IsFeaturesContainsAnError;
            return can;
        }

        private bool CanSelectFiles()
        {
            // Files can be added only to a directory matching an entry of Directories, staged "*"
            // entries included.
            if (string.IsNullOrEmpty(this.Directory) || this.Directories == null || this.Directories.Count == 0)
            {
                return false;
            }

            return this.Directories.FirstOrDefault(item => item.Text == this.Directory) != null;                               
        }

        private bool CanUseDeleteSelectedItem(object o)
        {
            // Delete needs staged files and at least one selected row.
            return this.Files != null && this.Files.Count >= 1 && this.FileSelectedItems != null && this.FileSelectedItems.Count > 0;
        }

        private void Cancel()
        {
            this.OnCloseWindow();
        }

        private void LookupsUpdated(object sender, UpdateEventArgs e)
        {
            // Each lookup table change refreshes only its own binding; other table names are
            // ignored.
            switch (e.TableName)
            {
                case SpecialTableDirectory:
                    this.OnPropertyChanged("Directories");
                    break;

                case SpecialTableComponent:
                    // Component table changes push a fresh ComponentsList into every staged file.
                    this.UpdateComponents();
                    break;

                case SpecialTableFeature:
                    this.OnPropertyChanged("Features");
                    break;

                case SpecialTableMediaName:
                    // Media changes can add or remove the Existing cabinet choice and reset the
                    // default compression.
                    this.UpdateCompressionList();
                    break;
            }
        }

        private void DeleteSelectedItem(object o)
        {
            // Works on a copy of the selection, so changes to FileSelectedItems during removal
            // don't alter the list being iterated.
            var collection = new List<FileInfoContainer>(this.FileSelectedItems);

            foreach (var fileInfoContainer in collection)
            {
                var comp = fileInfoContainer.Component;
                if (comp != null)
                {
                    // A staged component that loses its last file is dropped, so it is not emitted
                    // on save.
                    comp.Files.Remove(fileInfoContainer);
                    if (comp.Files.Count == 0)
                    {
                        ComponentInfoContainers.Remove(comp);
                    }
                }

                this.Files.Remove(fileInfoContainer);

                // In FileTable mode no INI entries were collected, so only the other modes look
                // for a matching IniFile by file name.
                if (fileInfoContainer.IsIni && this.IniTreatement != IniFileParsingType.FileTable.ToString())
                {
                    var foundIni = this.iniman.FirstOrDefault(item => item.FileName == fileInfoContainer.Name);
                    if (foundIni != null)
                    {
                        this.iniman.Remove(foundIni);
                    }                    
                }

               if (fileInfoContainer.IsLnk)
               {
                    // Shortcuts are matched by file name alone, so of two .lnk files with the same
                    // name the first one found is removed.
                    var foundLink = this.lnkman.FirstOrDefault(item => Path.GetFileName(item.ShortCutFile) == fileInfoContainer.Name);
                    if (foundLink != null)
                    {
                        this.lnkman.Remove(foundLink);
                    }
                }                
            }            

            // With the grid empty every staged list is cleared so a new selection starts from
            // scratch; PrepareRequiredManagers then creates only lists that are still null.
            if (this.Files.Count == 0)
            {
                this.iniman.Clear();
                this.lnkman.Clear();
                this.ComponentInfoContainers.Clear();
                this.ExistingFiles.Clear();                
                this.directoriesManager.Clear();

                this.PrepareRequiredManagers();
            }

            // Removing files also lifts the folder-parent warning and re-enables the Add button.
            if (this.WarningFolderParent && !this.EnableAddFilesButton)
            {
                this.WarningFolderParent = false;
                this.EnableAddFilesButton = true;
            }

            this.OnPropertyChanged("Files");            
            this.UpdateComponents();                  
        }

        private void FillStates()
        {
            // Keys are translated display strings, so the view binds to the keys and the code maps
            // back to the enum through these dictionaries.
            this.IniFileStates = new Dictionary<string, IniFileParsingType>
            {
                { TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("AddFilesWindowIniFile"), IniFileParsingType.FileTable },
                { TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("AddFilesWindowIniTable"), IniFileParsingType.IniFileTable },
                { TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("AddFilesWindowIniBoth"), IniFileParsingType.BothFileAndIniFile }                
            };

            this.CompressionStates = new Dictionary<string, CompressionType>
            {
                { TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("AddFilesWindowCompressionStateAddNew"), CompressionType.NewCabFile },
                { TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("AddFilesWindowCompressionStateExisting"), CompressionType.Existing },
                { TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("AddFilesWindowCompressionStateUncompressed"), CompressionType.Uncompressed }
            };
        }

        private string GetFolderParent(string folderName)
        {
            // Returns null when the package has no Directory table or no row map.
            if (this.msi.Tables[SpecialTableDirectory] == null || this.msi.Tables[SpecialTableDirectory].Rows.DictionaryOfRows == null)
            {
                return null;
            }

            // Scans the row map for the exact key; a key with a "*" prefix or one absent from the
            // table yields null.
            var row = this.msi.Tables[SpecialTableDirectory].Rows.DictionaryOfRows.FirstOrDefault(item => item.Key == folderName).Value;
            return row == null ? null : row[SpecialColumnDirectoryParent].ToString();
        }

        private void MakeComponent(string compName, DirectoryInfoContainer curDir, bool isCreateDummyKeyPath, bool isRequiredComponent = false)
        {
            // Each component is created once: names already in the package's Component table or
            // already staged are skipped.
            if (this.IsComponentExists(compName))
            {
                return;
            }

            if (this.ComponentInfoContainers.Any(item => item.KeyName == compName))
            {
                return;
            }

            var regName = string.Empty;
            var dummyRegTable = new Dictionary<string, object>();

            // The dummy key path is a Registry row whose name becomes the component's KeyPath; the
            // INI and shortcut components request it.
            if (isCreateDummyKeyPath)
            {
                // "reg" plus a new GUID with its hyphens removed gives a unique 35-character name:
                // 3 letters and 32 hex digits.
                regName = string.Concat("reg", Guid.NewGuid()).Replace("-", string.Empty);

                dummyRegTable.Add("Registry", regName);
                // Root 1 selects HKEY_CURRENT_USER in the Registry table's numbering; the
                // bracketed values are installer properties resolved at install time.
                dummyRegTable.Add("Root", 1);
                dummyRegTable.Add("Key", @"Software\[ProductName]\[ProductVersion]");
                dummyRegTable.Add("Name", "[Date]_[Time]");
                dummyRegTable.Add("Value", "[ProductCode]");
                dummyRegTable.Add("Component_", compName);
            }

            // Without a dummy key path KeyPath stays empty and DummyKeyPath null; the component
            // takes the currently selected Feature.
            var newComp = new ComponentInfoContainer(curDir, this.msi)
            {
                KeyName = compName,
                KeyPath = regName,
                Attribute = 0,
                Feature = Feature,
                GUID = Guid.NewGuid(),
                IsRequired = isRequiredComponent,
                DummyKeyPath = string.IsNullOrEmpty(regName) ? null : dummyRegTable
            };

            ComponentInfoContainers.Add(newComp);
        }

        private bool IsComponentExists(string compName)
        {
            // Checks the package's Component table only, not staged components.
            return this.msi.Tables[SpecialTableComponent] != null && this.CurrentMsi.Tables[SpecialTableComponent].Rows.DictionaryOfRows.ContainsKey(compName);
        }

        /// <summary>
        /// Builds containers only for paths not yet staged, comparing source paths
        /// case-insensitively, so re-selecting a file adds nothing.
        /// </summary>
        private List<FileInfoContainer> MakeFileInfoContainers(IEnumerable<string> fileNames, DirectoryInfoContainer currentDirectory)
        {
            var selectedFiles = new List<FileInfoContainer>();
            // The same selectedFiles list is passed to each container while it is being filled, so
            // each new container sees the ones built before it.
            foreach (var fileInfo in fileNames.Where(@file => this.Files.FirstOrDefault(fl => fl.SourcePath.ToLower() == @file.ToLower()) == null).Select(file => new FileInfoContainer(file, currentDirectory, this.msi, selectedFiles)))
            {
                if (!fileInfo.IsIgnored)
                {
                    // Example: RelativeTargetPath "ProgramFilesFolder\App" and file "a.dll" give
                    // "ProgramFilesFolder\App\a.dll"; ignored files keep whatever TargetPath they
                    // already have.
                    fileInfo.TargetPath = currentDirectory.RelativeTargetPath + "\\" + fileInfo.Name;
                }
                    
                // Every container shares the window's component list and current ComponentsList,
                // then refreshes its own component choice from them.
                fileInfo.ComponentInfos = this.ComponentInfoContainers;
                fileInfo.Components = this.ComponentsList;                
                fileInfo.UpdateComponents();
                selectedFiles.Add(fileInfo);
            }

            return selectedFiles;
        }

        private void NewTableEntry(string tableName)
        {
            // A table view model is created only to run its insert-row command against the package
            // table.
            if (this.CurrentMsi.Tables[tableName] != null)
            {
                var viewModel = new MsiTableViewModel { Table = this.CurrentMsi.Tables[tableName] };
                viewModel.InsertRowCommand.Execute(this);
            }
            else
            {
                NotificationSupervisor.ShowCommonNotification(
                            TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("AddFilesWindowTitle"),
                            TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("AddFilesWindowTableNotExistWarningMessage"),
                            IconType.Warning);
            }
        }

        private void OnCloseWindow()
        {
            if (this.WindowClose != null)
            {
                // Listeners receive a fresh object as sender rather than this view model.
                this.WindowClose(new object(), new EventArgs());
            }
        }

        /// <summary>
        /// Creates only the lists that are null and never clears existing ones, so repeated calls
        /// keep staged items.
        /// </summary>
        private void PrepareRequiredManagers()
        {
            if (this.iniman == null)
            {
                this.iniman = new List<IniFile>();
            }

            if (this.lnkman == null)
            {
                this.lnkman = new List<ShellLink>();
            }

            if (this.ComponentInfoContainers == null)
            {
                this.ComponentInfoContainers = new List<ComponentInfoContainer>();
            }

            if (this.ExistingFiles == null)
            {
                this.ExistingFiles = new List<FileInfoContainer>();
            }            

            if (this.directoriesManager == null)
            {
                this.directoriesManager = new List<DirectoryInfoContainer>();
            }
        }

        private void ProcessFolder(ICollection<FileInfoContainer> selectedFiles, DirectoryInfoContainer currentFolder)
        {
            this.PrepareRequiredManagers();

            // INI and shortcut handling run before components are built, because ProcessLnkFiles
            // marks shortcut files ignored and ignored files are kept out of ComponentManager.
            IEnumerable<IniFile> iniFiles = this.ProcessIniFiles(selectedFiles);
            this.iniman.AddRange(iniFiles);

            IEnumerable<ShellLink> shoutcutFiles = this.ProcessLnkFiles(selectedFiles);
            this.lnkman.AddRange(shoutcutFiles);

            var comp = new ComponentManager(currentFolder, this.CurrentMsi, ComponentInfoContainers)
                {
                    FeatureName = this.Feature
                };

            // Only non-ignored files are grouped into components by ComponentManager.
            var files = selectedFiles.ToList().FindAll(item => !item.IsIgnored);
            comp.SetFiles(files);

            if (selectedFiles != null)
            {
                foreach (var sourceFile in selectedFiles)
                {
                    // Files already in the grid with the same KeyName are not added again.
                    if (this.Files.FirstOrDefault(item => item.KeyName == sourceFile.KeyName) == null)
                    {
                        this.Files.Add(sourceFile);
                    }
                }
            }

            foreach (var component in comp.Components)
            {
                // Marks each component created in this pass with the translated new-component
                // label, shown beside its name in the component lists.
                component.InformationField = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("AddFileNewComponent");
            }

            // ExistingFiles collects what ComponentManager reports in its own ExistingFiles list
            // and is passed on at save time.
            ComponentInfoContainers.AddRange(comp.Components);
            this.ExistingFiles.AddRange(comp.ExistingFiles);

            this.UpdateComponents();
            // Reapplies the current INI mode to every staged INI file, including those just added.
            this.UpdateIniTreatment(IniTreatement);
        }

        /// <summary>
        /// Stages a disk folder and, depth first, every subfolder below it, each under the folder
        /// that contains it.
        /// </summary>
        private void ProcessFolderSubTree(string parentFolder, string currentPath)
        {
            var isRoot = true;
            var currentFolirerInfo = new DirectoryInfo(currentPath);

            IEnumerable<string> files = from item in currentFolirerInfo.GetFiles() select item.FullName;
            // Every folder built here is marked as a root and is registered in directoriesManager
            // before its files are created.
            var currentFolder = new DirectoryInfoContainer(currentFolirerInfo.Name, parentFolder, this.msi, isRoot, this.directoriesManager);

            // The path is resolved before the folder joins directoriesManager, so
            // UpdateDirectoryInfoPath finds it only through Directories.
            this.UpdateDirectoryInfoPath(parentFolder, currentFolder);
            directoriesManager.Add(currentFolder);

            var selectedFiles = this.MakeFileInfoContainers(files, currentFolder);
            this.ProcessFolder(selectedFiles, currentFolder);

            foreach (var subdir in currentFolirerInfo.GetDirectories())
            {
                var pentFolder = currentFolder.KeyName;
                // A folder not found in the package is staged, so its children name it with a "*"
                // prefix, matching how Directories lists staged entries.
                if (currentFolder.ExitingFolderName == null)
                {
                    pentFolder = "*" + pentFolder;
                }

                // Example: adding a folder Src with subfolder Bin under INSTALLDIR stages Src with
                // parent INSTALLDIR, then Bin with parent "*" plus Src's KeyName when Src is new.
                this.ProcessFolderSubTree(pentFolder, subdir.FullName);
            }
        }

        /// <summary>
        /// Parses INI files for the IniFile table unless FileTable mode is selected, in which case
        /// nothing is collected.
        /// </summary>
        private IEnumerable<IniFile> ProcessIniFiles(IEnumerable<FileInfoContainer> selectedFiles)
        {
            const string SpecialIniComponentName = SpecialIniFileComponent;
            var iniFiles = new List<IniFile>();

            // IniTreatement must hold one of the IniFileStates keys, or the indexer throws.
            var iniParser = this.IniFileStates[this.IniTreatement];
            switch (iniParser)
            {
                case IniFileParsingType.FileTable:
                    return iniFiles;
                default:
                    var iniSelectedFiles = selectedFiles.Where(file => file.IsIni).ToList();
                    // True when an IniFile component is already in the package's Component table;
                    // then no staged one is created below.
                    var isCompNeedToBeCreated = this.IsComponentExists(SpecialIniComponentName);

                    foreach (var currentIni in iniSelectedFiles)
                    {
                        // The detected encoding is passed to the validator, which decides whether
                        // the file is parsed at all.
                        var enc = EncodingDetector.GetFileEncoding(currentIni.SourcePath, null);
                        var result = IniFileParser.ValidateAndFill(currentIni.SourcePath, enc);
                        // Only files that validate and then load are collected; a file that
                        // validates but fails to load is skipped without setting the broken-INI
                        // flag.
                        if (result == IniFileParser.ParseResult.Success)
                        {
                            var tmpIni = new IniFile(currentIni.SourcePath);
                            if (!tmpIni.IsLoadSuccess)
                            {
                                continue;
                            }

                            tmpIni.ComponentName = SpecialIniComponentName;
                            iniFiles.Add(tmpIni);
                            currentIni.CanBeParsedAsIni = true;
                        }
                        else
                        {
                            // Reported later by ShowAdditionalInformation as one notification for
                            // the whole selection.
                            this.isBrokenIniPresent = true;
                        }                        
                    }

                    if (iniFiles.Count > 0 && !isCompNeedToBeCreated)
                    {
                        // The shared INI component lives in TARGETDIR, is required so it is
                        // emitted even without files, and gets a dummy registry key path.
                        var curDir = new DirectoryInfoContainer("TARGETDIR", string.Empty, this.msi, false, null);

                        var isMakeAsRequired = true;
                        this.MakeComponent(SpecialIniComponentName, curDir, true, isMakeAsRequired);
                    }

                    break;
            }

            return iniFiles;
        }

        private IEnumerable<ShellLink> ProcessLnkFiles(IEnumerable<FileInfoContainer> selectedFiles)
        {
            const string SpecialShortcutComponentName = SpecialTableShortcuts;
            // Checked once up front; the same answer marks each shortcut as bound to an existing
            // or a staged component.
            var isComponentExists = this.IsComponentExists(SpecialShortcutComponentName);
            var shortcuts = new List<ShellLink>();

            var lnkSelectedFiles = selectedFiles.Where(file => file.IsLnk).ToList();            
            // The shortcut component is created only when at least one .lnk file was selected and
            // the package has none.
            if (lnkSelectedFiles.Count > 0)
            {
                var curDir = new DirectoryInfoContainer("TARGETDIR", string.Empty, this.msi, false, null);
                if (!isComponentExists)
                {
                    var isMakeAsRequired = true;
                    this.MakeComponent(SpecialShortcutComponentName, curDir, true, isMakeAsRequired);
                }
            }

            foreach (var curLnk in lnkSelectedFiles)
            {
                var curShortCut = new ShellLink(curLnk.SourcePath);
                shortcuts.Add(curShortCut);

                // Shortcut files are not copied as files: they are ignored by component grouping,
                // shown with the shortcut-table label as target and tied to the Shortcuts
                // component.
                curLnk.IsIgnored = true;
                curLnk.TargetPath = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("AddFilesWindowFileGridShortcutTable");
                curLnk.ComponentName = SpecialShortcutComponentName;
                curLnk.IsExisting = isComponentExists;
            }

            return shortcuts;
        }

        /// <summary>
        /// Writes the staged items into the package, then clears the grid and closes the window,
        /// whether the save succeeded, failed or found nothing to do.
        /// </summary>
        private void SaveFiles()
        {
            var licenseDetails = new LicenseDetails();
            // Without a license an evaluation notice is shown and nothing is written; the window
            // stays open with its staged files.
            if (!licenseDetails.IsLicensed)
            {
                var notificationId = "Eval1";
                var title = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("EvaluationTitle");
                NotificationSupervisor.ShowLicenseNotificationWindow(title, notificationId);
                return;
            }

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;

                // With no staged directory this returns at once, but the finally block still
                // clears Files and closes the window.
                if (this.directoriesManager == null || this.directoriesManager.Count == 0)
                {
                    return;
                }

                var infoContainer = this.SetInfoContainer();
                var bo = new BuildOperations(this.CurrentMsi, infoContainer);

                // An operation is recorded only when BuildOperations produced at least one new
                // table, cell edit or row.
                if (bo.AddTablesOperations.Count > 0 || bo.EditCellOperations.Count > 0 || bo.NewRows.Count > 0)
                {
                    var undoRedoOperation = new AddFilesOperation(bo.EditCellOperations, bo.AddTablesOperations, bo.NewRows, this.CurrentMsi);

                    ////Do and save operation in UndoRedo as Atomic operation
                    this.CurrentMsi.UndoRedoHistory.Do(undoRedoOperation);
                    // The operation is handed to the undo history first, then run and viewed
                    // directly.
                    undoRedoOperation.Do();
                    undoRedoOperation.View();                    
                }
            }
            catch (Exception ex)
            {
                this.ProcessError(ex, "Save files to Msi operation has failed.");
            }
            finally
            {
                this.Files.Clear();
                // Resets the counter kept by ShortNamesHelper so the next add operation starts
                // from its initial state.
                ShortNamesHelper.ResetShortFileNamesCounter();

                Mouse.OverrideCursor = null;
                this.OnCloseWindow();
            }
        }

        /// <summary>
        /// Packs the staged state into the InfoContainer that BuildOperations consumes.
        /// </summary>
        private InfoContainer SetInfoContainer()
        {
            // The directory is passed without its "*" prefix; TrimStart drops every leading "*".
            // Directory is non-empty here because CanSaveFiles requires it.
            var rDir = this.Directory[0] == '*' ? this.Directory.TrimStart("*".ToCharArray()) : this.Directory;

            // When INI entries won't be written, the staged IniFile component loses its required
            // flag, so the filter below keeps it only if it holds files.
            if (this.IniFileStates[this.iniTreatement] == IniFileParsingType.FileTable ||
                (this.iniman != null && this.iniman.Count == 0))
            {
                var com = this.ComponentInfoContainers.FirstOrDefault(item => item.KeyName.Equals("IniFile"));                                                                                                                                        
                if (com != null)
                {
                    com.IsRequired = false;
                }
            }

            // Only directories absent from Directories by bare KeyName are sent for creation;
            // staged ones are listed there only with a "*".
            var dirs = this.directoriesManager.Where(item => Directories.FirstOrDefault(dirit => dirit.Text == item.KeyName) == null).ToList();                                                                               

            // Components are kept when they hold files or are required, since && binds tighter
            // than ||; Files keeps non-ignored files without a Component; IsCabIgnored is true
            // when every staged file is ignored, as with a selection of only shortcuts.
            var infoCont = new InfoContainer
                {
                    Components =
                        this.ComponentInfoContainers.Where(item => item.Files != null && item.Files.Count > 0 || item.IsRequired).ToList(),                        
                    Directories = dirs,
                    ExistingFiles = this.ExistingFiles,
                    Files =
                        this.Files.Where(item => !item.IsIgnored && item.Component == null).ToList(),
                    Directory = rDir,
                    Feature = this.Feature,
                    IsCompressed = this.Compression != CompressionType.Uncompressed,
                    IsNewCabRequired = this.Compression == CompressionType.NewCabFile,
                    IsCabIgnored = !this.Files.Any(item => !item.IsIgnored)
                };

            // SelectedCabRow comes from SetDefaultCompression and names the cabinet and disk
            // passed to the save step.
            if (this.SelectedCabRow != null)
            {
                infoCont.SelectedCabName = this.SelectedCabRow[SpecialColumnCabinet].ToString();
                infoCont.SelectedDiskId = this.SelectedCabRow[SpecialColumnDiskId].ToString();
            }
            
            // INI entries are sent in IniFileTable and Both modes; shortcuts are sent whenever the
            // list exists.
            if (this.iniman != null && this.IniFileStates[this.IniTreatement] != IniFileParsingType.FileTable)
            {
                infoCont.IniFiles = this.iniman;
            }

            if (this.lnkman != null)
            {
                infoCont.Shortcuts = this.lnkman;
            }

            return infoCont;
        }        

        /// <summary>
        /// Uses preset OpenFileNames when present; otherwise asks the user and stops if the dialog
        /// is cancelled.
        /// </summary>
        private void SelectFiles()
        {            
            if (this.OpenFileNames == null)
            {
                // DereferenceLinks is off, so selecting a .lnk returns the shortcut file itself,
                // which ProcessLnkFiles then reads.
                var dialog = new OpenFileDialog
                {
                    Title = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("AddFilesWindowSelectFilesHeader"),
                    Multiselect = true,
                    Filter = "All files (*.*)|*.*",
                    FilterIndex = 2,
                    DereferenceLinks = false,
                    RestoreDirectory = true
                };
                
                if (dialog.ShowDialog() != true)
                {
                    return;
                }

                this.OpenFileNames = dialog.FileNames;
            }
            
            try
            {
                DirectoryInfoContainer dir = this.GetCurrentFolderObject();
                if (dir == null)
                {
                    // A directory neither staged nor found with a parent in the Directory table
                    // can't receive files; the exception ends in ProcessError.
                    throw new Exception("Can't get a parent for folder " + this.Directory);
                }

                // A directory that isn't a configured root and whose map entry has no parent
                // raises the folder-parent warning and disables Add; the files are still staged.
                if (msi.LookupConfig.RootDirectories.FirstOrDefault(x => x.DirecotryId == dir.KeyName) == null)
                {
                    if (this.msi.LookupMaps.DirectoryMap.ContainsKey(dir.KeyName) && this.msi.LookupMaps.DirectoryMap[dir.KeyName].Parent == null)
                    {
                        this.WarningFolderParent = true;
                        this.EnableAddFilesButton = false;
                    }
                }

                // The container is added to directoriesManager before the files are built so that
                // later lookups by KeyName find it; one collected there already is not added again.
                if (!this.directoriesManager.Contains(dir))
                {
                    this.directoriesManager.Add(dir);
                }
                var selectedFiles = this.MakeFileInfoContainers(this.OpenFileNames, dir);
                this.ProcessFolder(selectedFiles, dir);                                             
                // Reports any broken INI files found in this selection.
                this.ShowAdditionalInformation();                
            }
            catch (Exception ex)
            {
                this.ProcessError(ex, "Select files operation has failed");
            }
            finally
            {
                // Cleared in every case so the next call opens the dialog again.
                this.OpenFileNames = null;
            }            

        }

        private void ProcessError(Exception exception, string errorMessage = null)
        {
            // A given message takes precedence over the exception text and is both logged and
            // shown.
            var userError = !string.IsNullOrEmpty(errorMessage) ? errorMessage : exception.Message;
            Logger.Log(LogLevel.Error, exception, userError);
            NotificationSupervisor.ShowCommonNotification(TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("AddFilesWindowTitle"), userError, IconType.Warning);
        }

        /// <summary>
        /// Returns the staged container for the selected directory, or builds a new one for a
        /// package directory without registering it.
        /// </summary>
        private DirectoryInfoContainer GetCurrentFolderObject()
        {            
            // Staged containers store bare keys, so the "*" prefix is stripped before the lookup.
            var realDirectory = this.Directory[0] == '*' ? this.Directory.TrimStart("*".ToCharArray()) : this.Directory;

            var curDirectory = this.directoriesManager.FirstOrDefault(item => item.KeyName == realDirectory);
            if (curDirectory != null)
            {
                return curDirectory;
            }

            // Reached only for directories not yet staged; the Directory table lookup uses the
            // value as typed.
            var parentName = this.GetFolderParent(this.Directory);
            if (parentName == null)
            {
                return null;
            }

            if (directoriesManager == null)
            {
                this.directoriesManager = new List<DirectoryInfoContainer>();                
            }

            // ExitingFolderName takes the row's DefaultDir, marking the folder as already present;
            // the row is read by key, which exists since GetFolderParent found it.
            var dir = new DirectoryInfoContainer(this.Directory, parentName, this.msi, false, this.directoriesManager)
            {
                ExitingFolderName = this.msi.Tables[SpecialTableDirectory].Rows.DictionaryOfRows[this.Directory][SpecialColumnDefaultDir].ToString(),
                IsRoot = true
            };

            // The target path comes from Directories: the folder's own entry wins, then its
            // parent's.
            this.UpdateDirectoryInfoPath(parentName, dir);

            return dir;
        }

        /// <summary>
        /// Gets or sets store a path to current selected folder in FolderDialog
        /// </summary>
        public string OpenSubDirectory { get; set; }

        /// <summary>
        /// Stages a whole folder tree under the selected directory, from a preset OpenSubDirectory
        /// or a folder dialog.
        /// </summary>
        private void SelectFolder()
        {

            if (String.IsNullOrEmpty(this.OpenSubDirectory))
            {
                var dialog = new FolderBrowserDialog 
                { 
                    Description = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("AddFilesWindowSelectFolderHeader"), 
                    ShowNewFolderButton = false
                };
                
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                this.OpenSubDirectory = dialog.SelectedPath.ToString();
            }                

            try
            {
                var directoryPath = this.OpenSubDirectory;
                var panentDirectory = this.Directory;
                // The selected directory, "*" prefix included, becomes the parent name of the top
                // folder.
                this.ProcessFolderSubTree(panentDirectory, directoryPath);
                this.ShowAdditionalInformation();
            }
            catch (Exception ex)
            {
                this.ProcessError(ex, "Add subfolder operation has failed.");
            }
            finally
            {
                // Cleared in every case so the next call opens the folder dialog again.
                this.OpenSubDirectory = null;
            }
        }

        /// <summary>
        /// Receives the grid's selected rows; items that aren't FileInfoContainer are dropped, and
        /// a null argument leaves the selection empty.
        /// </summary>
        private void SelectionChanged(object o)
        {
            var rows = o as IEnumerable<object>;
            if (this.FileSelectedItems == null)
            {
                this.FileSelectedItems = new List<FileInfoContainer>();
            }
            else
            {
                this.FileSelectedItems.Clear();
            }

            this.FileSelectedItems.Clear();
            if (rows == null)
            {
                return;
            }

            foreach (var item in rows.OfType<FileInfoContainer>())
            {
                this.FileSelectedItems.Add(item);
            }
        }

        /// <summary>
        /// Chooses the compression key and, when one fits, the Media row for the cabinet the files
        /// would join.
        /// </summary>
        private void SetDefaultCompression()
        {
            if (this.msi == null)
            {
                return;
            }

            // On the first call UpdateCompressionList builds the choices and calls back in here;
            // the list then exists, so the recursion stops after one level.
            if (acceptedCompressionStates == null)
            {
                UpdateCompressionList();
            }

            var biggestValue = 0;
            MsiRow row = null;

            if (this.msi.Tables[SpecialTableMediaName] != null)
            {
                var media = this.msi.Tables[SpecialTableMediaName];
                // Deleted and newly added Media rows are skipped, and so are cabinets stored
                // inside the package.
                foreach (var tmpRow in media.Rows.Where(tmpRow => tmpRow.RowState != MsiRowState.Deleted && tmpRow.RowState != MsiRowState.New))
                {
                    var cab = tmpRow[SpecialColumnCabinet].ToString();
                    if (cab.StartsWith("#"))
                    {
                        continue;
                    }

                    var val = int.Parse(tmpRow[SpecialColumnLastSequence].ToString());

                    // Keeps the row with the highest LastSequence; example: external cabinets with
                    // 10, 40 and 25 leave the row with 40.
                    if (biggestValue >= val)
                    {
                        continue;
                    }

                    biggestValue = val;
                    row = tmpRow;
                }
            }

            // An uncompressed package defaults to Uncompressed, yet still records the highest
            // Media row of any kind.
            if (!this.msi.SummaryInformation.IsCompressed)
            {
                this.SelectedCompression = this.CompressionStates.FirstOrDefault(item => item.Value == CompressionType.Uncompressed).Key;
                var maxRow = this.GetMediaBiggestValue();
                if (maxRow != null)
                {
                    this.SelectedCabRow = maxRow;
                }
                return;
            }

            // A compressed package with an external cabinet defaults to Existing; with none, to a
            // new cabinet.
            if (row != null)
            {
                this.SelectedCompression = this.CompressionStates.FirstOrDefault(item => item.Value == CompressionType.Existing).Key;
                this.SelectedCabRow = row;
                return;
            }

            this.SelectedCompression = this.CompressionStates.FirstOrDefault(item => item.Value == CompressionType.NewCabFile).Key;             
        }

        /// <summary>
        /// Returns the Media row with the largest LastSequence, deleted, new and embedded-cabinet
        /// rows included, or null when the table is missing or empty.
        /// </summary>
        private MsiRow GetMediaBiggestValue()
        {
            if (this.msi == null || this.msi.Tables[SpecialTableMediaName] == null || this.msi.Tables[SpecialTableMediaName] == null || this.msi.Tables[SpecialTableMediaName].Rows == null || this.msi.Tables[SpecialTableMediaName].Rows.DictionaryOfRows.Values.Count == 0)
            {
                return null;
            }

            var media = this.msi.Tables[SpecialTableMediaName];

            // The maximum sits in an array so the Where predicate, evaluated lazily row by row,
            // compares each row against the running maximum.
            int[] max = { 0 };
            var row = new MsiRow(media);

            // Example: values 5, 3, 9 in that order: 5 beats 0, 3 fails against 5, 9 beats 5, so
            // the row with 9 is returned; when every value is 0 or less the fresh row built above
            // comes back.
            foreach (var tmpRow in media.Rows.DictionaryOfRows.Values.Where(item => int.Parse(item[SpecialColumnLastSequence].ToString()) > max[0]))
            {
                max[0] = int.Parse(tmpRow[SpecialColumnLastSequence].ToString());
                row = tmpRow;
            }

            return row;
        }

        /// <summary>
        /// Preselects the feature with the lowest non-zero Level, starting from the first row.
        /// </summary>
        private void SetDefaultFeature()
        {
            if (this.msi == null || this.msi.Tables[SpecialTableFeature] == null || this.msi.Tables[SpecialTableFeature].Rows.DictionaryOfRows.Values.Count == 0)
            {
                return;
            }

            var level = int.Parse(this.msi.Tables[SpecialTableFeature].Rows[0][SpecialColumnLevel].ToString());
            var feature = this.msi.Tables[SpecialTableFeature].Rows[0]["Feature"].ToString();
            // Example: levels 0, 3, 1 in row order: level starts at 0, row two sets it to 3, row
            // three lowers it to 1, so the third feature is chosen; if every level is 0 the last
            // row wins.
            foreach (var curRow in this.msi.Tables[SpecialTableFeature].Rows)
            {
                var curLevel = int.Parse(curRow[SpecialColumnLevel].ToString());
                if (level == 0)
                {
                    level = curLevel;
                    feature = curRow["Feature"].ToString();
                }
                else if (curLevel != 0 && curLevel < level)
                {
                    level = curLevel;
                    feature = curRow["Feature"].ToString();
                }
            }

            this.Feature = feature;
        }

        private void SetDefaultIni()
        {
            // Goes through the setter, so UpdateIniTreatment runs in IniFileTable mode; at
            // construction Files is empty, so only the mode is stored.
            this.IniTreatement = this.IniFileStates.FirstOrDefault(item => item.Value == IniFileParsingType.IniFileTable).Key; 
        }

        /// <summary>
        /// Pushes the current component lists into every staged file and asks the view to re-read
        /// Files and ComponentsList.
        /// </summary>
        private void UpdateComponents()
        {
            foreach (var file in Files)
            {
                file.Components = this.ComponentsList;
                file.ComponentInfos = this.ComponentInfoContainers;                
            }

            this.OnPropertyChanged("Files");
            this.OnPropertyChanged("ComponentsList");
        }

        /// <summary>
        /// Updates directoryinfo container: RelativeTargetPath member
        /// </summary>
        /// <param name="parentFolder">For this directory we have to build a relative path</param>        
        /// <param name="directoryInfo">DirectoryInfo object of the created directory</param>
        private void UpdateDirectoryInfoPath(string parentFolder, DirectoryInfoContainer directoryInfo)
        {
            // Example: parent "INSTALLDIR" listed with InfoField "ProgramFilesFolder\App" and a
            // new folder "Bin" give "ProgramFilesFolder\App\Bin"; a folder already listed takes
            // its own InfoField; with neither, just its Name.
            var parent = this.Directories.FirstOrDefault(item => item.Text == parentFolder);
            var current = this.Directories.FirstOrDefault(item => item.Text == directoryInfo.KeyName);

            if (current != null)
            {
                directoryInfo.RelativeTargetPath = current.InfoField;
                return;
            }

            if (parent != null)
            {
                directoryInfo.RelativeTargetPath = parent.InfoField + @"\" + directoryInfo.Name;
                return;
            }

            directoryInfo.RelativeTargetPath = directoryInfo.Name;
        }

        /// <summary>
        /// Rebuilds the compression choices in place: new cabinet and uncompressed are always
        /// offered, existing only when an external cabinet is found.
        /// </summary>
        private void UpdateCompressionList()
        {
            if (this.acceptedCompressionStates == null)
            {
                this.acceptedCompressionStates = new List<string>();
            }
            else
            {
                this.acceptedCompressionStates.Clear();
            }       
    
            this.acceptedCompressionStates.Add(TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("AddFilesWindowCompressionStateAddNew"));
            this.acceptedCompressionStates.Add(TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("AddFilesWindowCompressionStateUncompressed"));

            if (this.msi.SummaryInformation.IsCompressed && this.msi.Tables[SpecialTableMediaName] != null)
            {
                // An external cabinet is a Media row whose Cabinet is non-empty and doesn't start
                // with "#".
                var isExistCabinet = this.msi.Tables[SpecialTableMediaName].Rows.DictionaryOfRows.Values.FirstOrDefault(item => !item[SpecialColumnCabinet].ToString().StartsWith("#") && !string.IsNullOrEmpty(item[SpecialColumnCabinet].ToString()));
                if (isExistCabinet != null)
                {
                    this.acceptedCompressionStates.Add(TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("AddFilesWindowCompressionStateExisting"));
                }
            }

            // The default is recomputed because the Existing choice may have appeared or gone.
            this.SetDefaultCompression();
            this.OnPropertyChanged("AcceptedCompressionStates");
        }

        private void ShowAdditionalInformation()
        {
            // The broken-INI message is the only one collected; nothing is shown when it wasn't
            // added.
            var additionalNOtifications = string.Empty;            
            var notificationTitle = string.Empty;

            if (this.isBrokenIniPresent)
            {
                additionalNOtifications += TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("AddFilesWindowNotificationIniSyntaxBad") + Environment.NewLine;
                notificationTitle = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("AddFilesOperation");
                // Cleared after reporting so the next selection starts without the flag.
                this.isBrokenIniPresent = false;
            }
            
            if (!string.IsNullOrEmpty(additionalNOtifications))
            {
                NotificationSupervisor.ShowCommonNotification(notificationTitle, additionalNOtifications, IconType.Notification);
            }
        }

        /// <summary>
        /// Moves staged files, child folders and components from the previous directory to the
        /// newly selected one, then rebuilds target paths.
        /// </summary>
        private void UpdateComponentsDirectory(string dirName)
        {            
            // swith all of current "Files" collection DirectoryInfo object
            if (this.Files != null && this.Files.Count > 0 && !string.IsNullOrEmpty(dirName))
            {
                // get object for new directory
                var curDir = this.GetCurrentFolderObject();
                // A directory that can't be resolved leaves everything where it was.
                if (curDir == null)
                {
                    return;
                }

                // For a non-root directory without a parent the method stops with the warning
                // raised and Add disabled, before any file is moved.
                if (this.msi.LookupConfig.RootDirectories.FirstOrDefault(x => x.DirecotryId == curDir.KeyName) == null)
                {
                    if (this.msi.LookupMaps.DirectoryMap.ContainsKey(curDir.KeyName) && this.msi.LookupMaps.DirectoryMap[curDir.KeyName].Parent == null)
                    {
                        this.WarningFolderParent = true;
                        this.EnableAddFilesButton = false;
                        return;
                    }
                }

                // get list of files that are binded to the previous directory
                var files = this.Files.Where(item => item.DirectoryInfo.Name == this.previousDirectory).ToList();
                // Files are matched by their directory's Name against previousDirectory.
                if (files.Count > 0)
                {
                    files.ForEach(item => item.DirectoryInfo = curDir);
                }

                // Staged child folders whose parent, without "*", was the previous directory are
                // hung under the new directory and their paths recomputed.
                var dirInfos = this.directoriesManager.Where(item => item != curDir && this.NormalizeName(item.Parent) == this.previousDirectory).ToList();
                if (dirInfos.Count > 0)
                {
                    dirInfos.ForEach(item =>
                    {
                        // get list if components that are binded to the previois directory 
                        item.Parent = dirName;
                        this.UpdateDirectoryInfoPath(item.Parent, item);
                        // Components bound to a container with the child folder's KeyName are
                        // pointed at that child container.
                        var comps = this.ComponentInfoContainers.Where(dirItem => dirItem.DirectoryInfo.KeyName == item.KeyName);
                        foreach (var comp in comps)
                        {
                            comp.DirectoryInfo = item;
                        }
                    });
                }

                // Components still on the previous directory follow their files to the new one.
                var components = this.ComponentInfoContainers.Where(item => item.DirectoryInfo.Name == this.previousDirectory).ToList();
                if (components.Count > 0)
                {
                    components.ForEach(item => item.DirectoryInfo = curDir);
                }                    
                
                this.RebuildFilesTargetPaths();
            }

            // Reached after a move or when no files are staged, so the warning is cleared and Add
            // re-enabled.
            this.WarningFolderParent = false;
            this.EnableAddFilesButton = true;
        }

        /// <summary>
        /// Updates Ini treatment depending from user selection in view
        /// Determines how do we use the IniTable or FileTable
        /// </summary>
        /// <param name="parsingType">Selected ini reference type</param>
        private void UpdateIniTreatment(string parsingType)
        {
            // parsingType is an IniFileStates key; this runs from the IniTreatement setter and
            // after every folder is processed.
            var iniTreatment = this.IniFileStates[parsingType];

            var selectedFiles = this.Files.Where(file => file.IsIni).ToList();
            // In IniFileTable mode parsable INI files move from the File table to the IniFile
            // table; in FileTable and Both modes they stay files.
            var isCompNeedToBeCreated = iniTreatment == IniFileParsingType.IniFileTable;
            
            if (isCompNeedToBeCreated)
            {
                selectedFiles.ForEach(item =>
                {
                    if (item.CanBeParsedAsIni)
                    {
                        // The file's own component is remembered in SwitchComponent before it is
                        // replaced, so a later mode change can restore it.
                        if (item.Component != null && item.SwitchComponent != item.Component && !item.IsIgnored)
                        {
                            item.SwitchComponent = item.Component;
                        }

                        const string SpecialIniComponentName = SpecialIniFileComponent;
                        var directoryKey = item.DirectoryKey;
                        var isExist = this.IsComponentExists(SpecialIniComponentName);
                        // Once ignored, the file is no longer grouped or copied; its grid row
                        // shows the INI-table label and the shared IniFile component.
                        item.IsIgnored = true;                        
                        item.TargetPath = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("AddFilesWindowFileGridIniTable");
                        item.ComponentName = SpecialIniComponentName;
                        item.DirectoryKey = directoryKey;
                        item.IsExisting = isExist;

                        var iniFile = this.iniman.FirstOrDefault(el => string.Equals(el.FullPath, item.SourcePath, StringComparison.OrdinalIgnoreCase));
                        if (iniFile != null)
                        {
                            // The IniFile entry, found by case-insensitive path, takes the file's
                            // directory key as its directory property.
                            iniFile.DirProperty = item.DirectoryKey;
                        }
                    }
                });
            }
            else
            {
                selectedFiles.ForEach(item =>
                {
                    // Every INI file is un-ignored here, including those that failed to parse;
                    // only files with a remembered component get it back.
                    item.IsIgnored = false;
                    if (item.SwitchComponent != null)
                    {
                        item.ComponentName = item.SwitchComponent.KeyName;
                        item.UpdateComponents();
                    }
                });
            }
        }

        /// <summary>
        /// Recomputes target paths after a directory move, taking the parent's staged path first
        /// and the Directories list second.
        /// </summary>
        private void RebuildFilesTargetPaths()
        {
            if (this.Files == null || this.Files.Count == 0)
            {
                return;
            }

            foreach (var container in this.Files)
            {
                string pathPart = string.Empty;

                if (container.DirectoryInfo != null)
                {
                    // get a parent path
                    string parentName = this.NormalizeName(container.DirectoryInfo.Parent);
                    // Parent keys are compared without "*", since staged containers store bare
                    // keys.
                    var parent = this.directoriesManager.FirstOrDefault(item => item.KeyName.Equals(parentName));
                    if (parent != null)
                    {
                        pathPart = parent.RelativeTargetPath;
                    }
                    else
                    {
                        var fromSpecialCollection = this.Directories.FirstOrDefault(item => this.NormalizeName(item.Text) == parentName);
                        if (fromSpecialCollection != null)
                        {
                            pathPart = fromSpecialCollection.InfoField;
                        }                        
                    }

                    // form the container target path
                    if (!string.IsNullOrEmpty(pathPart))
                    {
                        // Example: parent path "ProgramFilesFolder\App", folder key "BIN" and file
                        // "x.dll" give "ProgramFilesFolder\App\BIN\x.dll"; the folder's KeyName,
                        // not its Name, forms the path.
                        container.DirectoryInfo.RelativeTargetPath = Path.Combine(pathPart, container.DirectoryInfo.KeyName);
                        container.TargetPath = Path.Combine(pathPart, container.DirectoryInfo.KeyName, container.Name);
                    }
                }
                else
                {
                    // An empty DirectoryKey returns from the method, so files after it in the grid
                    // keep their old paths and component lists.
                    if (string.IsNullOrEmpty(container.DirectoryKey))
                    {
                        return;
                    }

                    // for Ini as file container.DirectoryInfo is Empty
                    var fromSpecialCollection = Directories.FirstOrDefault(item => this.NormalizeName(item.Text) == container.DirectoryKey);
                    if (fromSpecialCollection != null)
                    {
                        container.TargetPath = Path.Combine(fromSpecialCollection.InfoField, container.Name);
                    }
                }

                // Each handled file refreshes its component choice for the new location.
                container.UpdateComponents();
            }
        }

        /// <summary>
        /// Drops a single leading "*": "*NEWDIR" becomes "NEWDIR" and "**X" becomes "*X"; a null
        /// name throws.
        /// </summary>
        private string NormalizeName(string name)
        {
            var tmp = string.Copy(name);
            if (name.StartsWith("*"))
            {
                tmp = name.Remove(0, 1);
            }

            return tmp;
        }
        #endregion

        /// <summary>
        /// Enum of files compression types
        /// </summary>
        public enum CompressionType
        {
            /// <summary>
            /// Add the files to the cabinet named by SelectedCabRow.
            /// </summary>
            Existing,
            /// <summary>
            /// Create a new cabinet for the added files.
            /// </summary>
            NewCabFile,
            /// <summary>
            /// Store the added files uncompressed.
            /// </summary>
            Uncompressed            
        }

        /// <summary>
        /// How selected INI files are written: as plain files, as IniFile table entries, or both;
        /// the choice comes from IniFileStates.
        /// </summary>
        public enum IniFileParsingType
        {
            FileTable,
            IniFileTable,
            BothFileAndIniFile                        
        }
    }
}
