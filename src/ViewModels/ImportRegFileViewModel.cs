/*
 * Imports Windows .reg files into the package's Registry table through a dialog. SelectRegFile
 * takes file names from FileNamesForParsing or a file dialog, ParseRegFile turns each value into a
 * RegItem and rewrites its value into MSI notation in AdjustByType, and a progress window then
 * runs the component-field pass of one lazily created ImportRegFileOperation on a background
 * worker before the rows reach the RegItems grid. The user can retarget components for the
 * selected rows, delete rows and pick or create a feature. Import then runs the same operation's
 * Do in the background, records it in the undo history and announces a Registry table update. The
 * msi passed to the constructor must be usable before FeatureList is first read.
 */
using System;
using Tordadex.MsiEditor.Registry;
using Tordadex.MsiEditor.UndoRedo;
using Tordadex.MsiEditor.Wpf.Commands;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Tordadex.MsiEditor.Wpf.Views;
using Microsoft.Win32;
using Tordadex.MsiEditor.Lookup;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Wpf.Notifications;
using Tordadex.MsiEditor.Wpf.Licensing;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    /// <summary>
    /// Provides an implementaion of the ImportRegFileViewModel
    /// </summary>
    public class ImportRegFileViewModel : ViewModelBase
    {
        #region Fields (17)
        /// <summary>
        /// Re-entry flag shared by both selection handlers; it is true only while
        /// OnCbComponentSelectionChanged is writing components, so handler calls raised by those
        /// writes return early.
        /// </summary>
        public bool SkeepChanging { get; set; }
        private Command importFileCommand;
        private Command selectRegFileCommand;
        private Command newFeatureCommand;
        private Command grdSelectionChangedCommand;
        private Command cbComponentSelectionChangedCommand;
        private Command cancelCommand;
        private Command deleteSelectedRowsCommand;

        /// <summary>
        /// Package being edited; its Feature table feeds FeatureList, and the Registry table
        /// receives the import.
        /// </summary>
        private Msi msi;
        /// <summary>
        /// Close Window EventHandler 
        /// </summary>
        public event EventHandler WindowClose;
      
        private double windowWidth;
        private double windowHeight;
        private string errorText;
        private ComboboxItem selectedNewFeature;



        private ObservableCollection<ComboboxItem> featureList;
        private ObservableCollection<RegItem> regItems;

        /// <summary>
        /// Backing field of Operation; the same instance serves parsing, import and cancel, and
        /// Import passes it to the undo history.
        /// </summary>
        private ImportRegFileOperation operation;

        /// <summary>
        /// Windows registry type names compared with RegItem.RegItemType in AdjustByType to choose
        /// the MSI value prefix.
        /// </summary>
        private const string REG_EXPAND_SZ = "REG_EXPAND_SZ";
        private const string REG_DWORD = "REG_DWORD";
        private const string REG_BINARY = "REG_BINARY";
        private const string REG_QWORD = "REG_QWORD";
        private const string REG_MULTI_SZ = "REG_MULTI_SZ";
        private bool isFeaturesContainsAnError;

        /// <summary>
        /// Rows currently selected in the grid, refilled by OnGrdSelectionChanged and read when
        /// components are changed or rows deleted.
        /// </summary>
        private ObservableCollection<RegItem> selectedItems;        
        #endregion

        /// <summary>
        /// Window Width
        /// </summary>
        public double WindowWidth
        {
            get
            {
                return this.windowWidth;
            }
            set
            {
                this.windowWidth = value;
                this.OnPropertyChanged("WindowWidth");
            }
        }

        /// <summary>
        /// Window Height
        /// </summary>
        public double WindowHeight
        {
            get
            {
                return this.windowHeight;
            }
            set
            {
                this.windowHeight = value;
                this.OnPropertyChanged("WindowHeight");
            }
        }
        /// <summary>
        /// Gets or sets error text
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
        /// Gets or sets newly selected feature
        /// </summary>
        public ComboboxItem SelectedNewFeature
        {
            get
            {
                return selectedNewFeature;
            }
            set
            {
                selectedNewFeature = value;
                this.OnPropertyChanged("SelectedNewFeature");
            }
        }

       /// <summary>
       /// Gets or sets list of features
       /// </summary>
        public ObservableCollection<ComboboxItem> FeatureList
        {
            get
            {
                // The list is built once, from the Feature table in row order, so a ComboboxItem's
                // position should match its row's IndexOf, which SetDefaultFeature relies on.
                if (this.featureList == null)
                {
                    featureList = new ObservableCollection<ComboboxItem>();

                    foreach (MsiRow row in msi.Tables["Feature"].Rows)
                    {
                        this.featureList.Add(new ComboboxItem(row["Feature"].ToString(), row.IndexOf, false));
                    }
                    // Called after featureList is assigned, so SetDefaultFeature's read of
                    // FeatureList returns this list instead of building it again.
                    SetDefaultFeature();
                }
                return featureList;
            }
            set 
            {
                this.featureList = value;
            }
        }/// <summary>
        /// Find the features with the lowest level and set it as the default value
        /// </summary>
        private void SetDefaultFeature()
        {
            if (msi == null
                || msi.Tables["Feature"] == null) 
            {
                return;
            }
            if (msi.Tables["Feature"].Rows.Count == 0)
            {
                return;
            }
            // short.Parse throws FormatException if a Level is not a whole number, and
            // OverflowException if it falls outside the short range.
            short minimalLevel = short.Parse(this.msi.Tables["Feature"].Rows[0]["Level"].ToString());
            int minIndex = 0;
            short currLevel;

            foreach (MsiRow row in msi.Tables["Feature"].Rows)
            {
                currLevel = short.Parse(row["Level"].ToString());
                // A running minimum of 0 is replaced by the next row's level, and later rows with
                // level 0 are skipped. Levels [0, 3, 1] give: row 0 keeps 0, row 1 sets 3, row 2
                // sets 1, so row 2 is chosen. Levels [2, 0, 5] keep row 0.
                if (minimalLevel == 0)
                {
                    minimalLevel = currLevel;
                    minIndex = row.IndexOf;
                }
                else
                {
                    if (currLevel != 0 && currLevel < minimalLevel)
                    {
                        minimalLevel = currLevel;
                        minIndex = row.IndexOf;
                    }
                }
            }
            // minIndex is a row IndexOf used as a list position, which holds because FeatureList
            // was filled in row order.
            this.SelectedNewFeature = this.FeatureList[minIndex];
        }


        /// <summary>
        /// Gets or sets RegItems set
        /// </summary>
        public ObservableCollection<RegItem> RegItems
        {
            get
            {
                if (regItems == null)
                {
                    regItems = new ObservableCollection<RegItem>();
                }
                return regItems;
            }
            set
            {
                regItems = value;
            }
        }


        /// <summary>
        /// Command which evokes when form shows
        /// </summary>
        public Command ExecutedCommandOnShowForm { get; set; }

        /// <summary>
        /// Initializes a new instance of the ImportRegFileViewModel class.
        /// </summary>
        /// <param name="msi">MSI</param>
        public ImportRegFileViewModel(Msi msi)
        {
            this.msi = msi;
        }

        /// <summary>
        /// Created on first use from msi, so the operation exists before any parse, import or
        /// cancel touches it.
        /// </summary>
        private ImportRegFileOperation Operation
        {
            get
            {
                if (operation == null)
                {
                    operation = new ImportRegFileOperation(msi);
                }
                return operation;
            }
        }

        /// <summary>
        /// Check if features are incorrect
        /// </summary>
        public bool IsFeaturesContainsAnError
        {
            get
            {
                return this.isFeaturesContainsAnError;
            }
            set
            {
                this.isFeaturesContainsAnError = value;
                this.OnPropertyChanged("IsFeaturesContainsAnError");
            }
        }

        /// <summary>
        /// Enables the import command only when a feature is selected and at least one row is
        /// present; IsFeaturesContainsAnError is set false when no feature is selected and true
        /// otherwise.
        /// </summary>
        private bool CanImport()
        {
            if (this.SelectedNewFeature == null)
            {
                this.IsFeaturesContainsAnError = false;
                return false;
            }

            this.IsFeaturesContainsAnError = true;

            return this.RegItems.Count > 0;
        }

        /// <summary>
        /// Select Reg-file and parse it
        /// </summary>
        public Command SelectRegFileCommand
        {
            get
            {
                if (selectRegFileCommand == null)
                {
                    return new Command(param => this.SelectRegFile(), null);
                }
                return selectRegFileCommand;
            }
        }

        public Command ImportFileCommand
        {
            get
            {
                if (importFileCommand == null)
                {
                    return new Command(param => this.Import(), param => this.CanImport());
                }
                return importFileCommand;
            }
        }

        public Command NewFeatureCommand
        {
            get
            {
                if (newFeatureCommand == null)
                {
                    return new Command(param => this.NewFeature(), null);
                }
                return newFeatureCommand;
            }
        }

        public Command GrdSelectionChangedCommand
        {
            get
            {
                if (grdSelectionChangedCommand == null)
                {
                    return new Command(param => this.OnGrdSelectionChanged(param), null);
                }
                return grdSelectionChangedCommand;
            }
        }

        public Command CbComponentSelectionChangedCommand
        {
            get
            {
                if (cbComponentSelectionChangedCommand == null)
                {
                    return new Command(param => this.OnCbComponentSelectionChanged(param), null);
                }
                return cbComponentSelectionChangedCommand;
            }
        }

        public Command CancelCommand
        {
            get
            {
                if (cancelCommand == null)
                {
                    return new Command(param => this.OnCancel(), null);
                }
                return cancelCommand;
            }
        }

        public Command DeleteSelectedRowsCommand
        {
            get
            {
                if (deleteSelectedRowsCommand == null)
                {
                    return new Command(param => this.OnDeleteSelectedRows(), param => this.CanDeleteSelectedRows());
                }
                return deleteSelectedRowsCommand;
            }
        }

        private void OnDeleteSelectedRows()
        {
            // i stays 0 on each pass, so the loop keeps removing SelectedItems[0] from RegItems
            // and ends only once SelectedItems has no items.
            for (int i = 0; i < SelectedItems.Count; )
            {
                RegItems.Remove(SelectedItems[i]);
            }
        }

        private bool CanDeleteSelectedRows()
        {
            // Reads the field rather than SelectedItems so the check does not create an empty
            // collection.
            return selectedItems != null && selectedItems.Count > 0;
        }

        /// <summary>
        /// On Cancel 
        /// </summary>
        private void OnCancel()
        {
            // Undo runs on the operation, creating it first if nothing was parsed yet; the window
            // is then asked to close with null sender and args.
            Operation.Undo();
            if (this.WindowClose != null)
            {
                this.WindowClose(null, null);
            }
        }

        #region ComboboxMultiSelection
        /// <summary>
        /// Cilk on combobox "Component" fire the event
        /// </summary>
        /// <param name="param">Component combobox</param>
        void OnCbComponentSelectionChanged(object param)
        {
            // The combobox value is passed as param; nothing is done while SkeepChanging is set by
            // a running pass of this same method.
            if (param == null || this.SkeepChanging == true)
            {
                return;
            }

            // The chosen component spreads to the other selected rows only when the row being
            // edited, UIRegItem, is itself one of the selected rows.
            if (UIRegItem == null || !SelectedItems.Any(q => q.Equals(UIRegItem))) 
            {
                return;
            }
            // Setting the flag also makes OnGrdSelectionChanged return early, so SelectedItems is
            // not cleared or refilled while the loops below enumerate it, which would make the
            // enumerator throw.
            this.SkeepChanging = true;
            foreach (RegItem item in this.SelectedItems)
            {
                foreach (RegItem regItem in this.RegItems)
                {
                    if (regItem == item && regItem.Component != ((ComboboxItem)param))
                    {
                        // Each row has its own ComponentList, so the matching item is looked up by
                        // name in that row's list instead of sharing param's instance.
                        regItem.Component = this.GetComponentComboboxItem(regItem, (ComboboxItem)param);
                    }
                }
            }
            this.SkeepChanging = false;
        }
        
        /// <summary>
        /// Gets ComputerComboboxItem which assigns to the selected raw
        /// </summary>
        /// <param name="regItem"></param>
        /// <param name="cItem"></param>
        /// <returns></returns>
        private ComboboxItem GetComponentComboboxItem(RegItem regItem, ComboboxItem cItem)
        {
            // Matches by Name only; if the row's list holds no item with that name the result is
            // null and the row's Component is set to null.
            foreach (ComboboxItem item in regItem.ComponentList)
            {
                if (item.Name.Equals(cItem.Name))
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Click on datagrid row fire the event
        /// </summary>
        /// <param name="prm">Selected Component comobobox</param>
        void OnGrdSelectionChanged(object prm)
        {
            if (this.SkeepChanging == true)
            {
                return;
            }

            // The parameter must be an ObservableCollection<object> whose elements are RegItem
            // instances, or the casts throw InvalidCastException.
            ObservableCollection<object> source = (ObservableCollection<object>)prm;
            this.SelectedItems.Clear();
            foreach (RegItem item in source)
            {
                this.SelectedItems.Add(item);
            }
        }
        #endregion
        /// <summary>
        /// Create a new Feature row and fire an event
        /// </summary>
        private void NewFeature()
        {
            // A table view model over the Feature table performs the insert; the new row comes
            // back through the RowAdded handler, which makes it the selected feature row and adds
            // it to FeatureList.
            MsiTableViewModel vm = new MsiTableViewModel();
            vm.IsSkipAdd = true;
            vm.Table = msi.Tables["Feature"];
            vm.RowAdded += new EventHandler(this.RowAdded);
            vm.InsertRowCommand.Execute(null);
        }

        /// <summary>
        /// Gets or sets list of selected items in UI
        /// </summary>
        public ObservableCollection<RegItem> SelectedItems
        {
            get
            {
                if (selectedItems == null)
                {
                    selectedItems = new ObservableCollection<RegItem>();
                }
                return selectedItems;
            }
            set 
            {
                this.selectedItems = value;
            }
        }

        /// <summary>
        /// When set before SelectRegFile runs, these paths are parsed without showing the file
        /// dialog; SelectRegFile resets the property to null afterwards, so the next call shows the
        /// dialog again.
        /// </summary>
        public string[] FileNamesForParsing { get; set; }

        /// <summary>
        /// Open a dialogue in which you can choose Reg-files and start parsings with it
        /// </summary>
        private void SelectRegFile()
        {
            if (FileNamesForParsing == null)
            {
                OpenFileDialog openFileDialog = new OpenFileDialog()
                {
                    Filter = "Registry file (.reg)|*.reg",
                    Multiselect = true
                };

                // ShowDialog returns bool?, so both false and null count as the user cancelling,
                // and nothing is parsed.
                if (openFileDialog.ShowDialog() != true)
                {
                    return;
                }
                FileNamesForParsing = openFileDialog.FileNames;
            }
            FillImportRegModel(FileNamesForParsing);
            FileNamesForParsing = null;
        }
        /// <summary>
        /// Fill import reg model after parsing its data.
        /// </summary>
        /// <param name="filePath">file path</param>
        private void FillImportRegModel(string[] filePath)
        {
            // Parsing runs synchronously on the calling thread; only the component-field pass
            // below runs on the progress window's background worker.
            ObservableCollection<RegItem> regItemRow = ParseRegFile(filePath);
            this.Operation.RegItems = regItemRow;
            ImportProgressBarViewModel vm = new ImportProgressBarViewModel(ImportOperationType.Parse);
            vm.EnableCancelButton = true;
            vm.SearchRegFileOperation = this.Operation;
            ProgressBarWindow progressBarWindow = new ProgressBarWindow(vm);
            progressBarWindow.DataContext = vm;
            progressBarWindow.Owner = this.Window;
            progressBarWindow.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            vm.SearchRegFileOperation = this.Operation;
            vm.OperationRun();
            // ShowDialog blocks until the progress window closes; the progress view model raises
            // CloseWindowEvent when its worker completes, fails or is cancelled.
            progressBarWindow.ShowDialog();
            
           

            foreach (RegItem regTermTmp in regItemRow)
            {
                // Rows are copied only while the operation is not cancelled; a failed background
                // pass is also marked cancelled by the progress view model.
                if (this.Operation.isCanceled)
                {
                    break;
                }
                this.RegItems.Add(regTermTmp);
            }
            // Runs over the whole grid, including rows kept from earlier imports, not only the
            // rows just parsed.
            this.Operation.AddNewComponents(this.RegItems);

            if (this.Operation.isCanceled)
            {
                // If the grid holds exactly the rows just parsed, a fresh collection replaces it;
                // otherwise only the new rows are removed and earlier imports stay.
                if (this.RegItems.SequenceEqual(regItemRow))
                {
                    this.RegItems = new ObservableCollection<RegItem>();
                }
                else 
                {
                    foreach (RegItem regTermTmp in regItemRow)
                    {
                        RegItems.Remove(regTermTmp);
                    }
                }
                // The RegItems setter raises no change notification, so the replaced collection is
                // announced here.
                this.OnPropertyChanged("RegItems");
                // Clears the flag so the shared operation can run the next parse or import.
                this.Operation.isCanceled = false;
            }
        }

        /// <summary>
        /// Parse FileObject and fills fileds
        /// </summary>
        /// <returns>Reg-file data which parsed from Reg-file</returns>
        private ObservableCollection<RegItem> ParseRegFile(string[] filePaths)
        {
            ObservableCollection<RegItem> result = new ObservableCollection<RegItem>();

            bool haveAnyError = false;

            try
            {
                // RegValues is keyed by registry key path, and each entry maps a value name to its
                // parsed RegValueObject; every value becomes one RegItem.
                foreach (string filePath in filePaths) 
                {
                    RegFileObject regFileObj = new RegFileObject(filePath);


                    // A file with parse errors still adds whatever it yielded; the error
                    // notification is shown once after all files have been read.
                    if (regFileObj.IsParsingError)
                    {
                        haveAnyError = true;
                    }

                    foreach (KeyValuePair<string, Dictionary<string, RegValueObject>> item in regFileObj.RegValues)
                    {
                        foreach (KeyValuePair<string, RegValueObject> node in item.Value)
                        {
                            RegItem regItem = new RegItem(
                                node.Key,
                                node.Value.Value,
                                node.Value.RootIndex,
                                node.Value.ParentKey,
                                node.Value.ParentKeyWithoutRoot,
                                node.Value.Type);

                            this.AdjustByType(regItem);
                            result.Add(regItem);
                        }
                    }
                }
            }
            catch (Exception)
            {
                NotificationSupervisor.ShowCommonNotification(
                            TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("MessageTitleError"),
                            TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorParsingRegFile"),
                            IconType.Warning, false);

                // Any exception discards every row parsed so far, including rows from earlier
                // files in the same selection, and returns an empty list.
                return new ObservableCollection<RegItem>(); 
            }



            if (haveAnyError)
            {
                NotificationSupervisor.ShowCommonNotification(
                            TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("MessageTitleError"),
                            TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorParsingRegFile"),
                            IconType.Warning, false);
            }
            return result;
        }
        /// <summary>
        /// Rewrites values into Windows Installer Registry table notation: REG_BINARY "01,ab,ff"
        /// becomes "#x01abff", REG_QWORD loses its commas the same way, REG_EXPAND_SZ gains a "#%"
        /// prefix, and REG_DWORD gains "#". Other types keep their value unchanged.
        /// </summary>
        private void AdjustByType(RegItem regItem)
        {
            if (regItem.RegItemType == REG_BINARY)
            {
                regItem.Value = "#x" + regItem.Value.Replace(",", "");
                
            }
            else if (regItem.RegItemType == REG_QWORD)
            {
                regItem.Value = "#x" + regItem.Value.Replace(",", "");
            }
            else if (regItem.RegItemType == REG_EXPAND_SZ)
            {
                regItem.Value = "#%" + regItem.Value;
            }
            else if (regItem.RegItemType == REG_DWORD)
            {
                regItem.Value = "#" + regItem.Value;
            }
            else if (regItem.RegItemType == REG_MULTI_SZ)
            {
                // Line breaks become the "[~]" list delimiter and the last three characters are
                // dropped: "a", newline, "b", newline gives "a[~]b[~]" and then "a[~]b". An empty
                // value becomes a lone "[~]".
                string value = regItem.Value.Replace(Environment.NewLine, "[~]");
                if (value.Contains("[~]"))
                {
                    value = value.Substring(0, value.Length - 3);
                }
                if (value == string.Empty)
                {
                    value = "[~]";
                }
                regItem.Value = value;
            }
        }


        /// <summary>
        /// Import records to the database
        /// </summary>
        private void Import()
        {
            LicenseDetails licDetails = new LicenseDetails();
            
            // Without a license an evaluation notice is shown and nothing is imported; the dialog
            // stays open.
            if (!licDetails.IsLicensed)
            {
                String ExpectedFunctionality = "Eval2";
                var sCaption = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("EvaluationTitle");
                NotificationSupervisor.ShowLicenseNotificationWindow(sCaption, ExpectedFunctionality);
                return;
            }

            ProgressBarWindow progressBarWindow = null;
            try
            {
                // The Registry table is created when missing, so the operation always has a table
                // to write into.
                if (msi.Tables[MsiStandartTables.MsiStandardTables.Registry] == null)
                {
                    msi.AddPredefinedTable(MsiStandartTables.MsiStandardTables.Registry);
                }

                Operation.RegItems = RegItems;
                // A null SelectedNewFeature throws here and ends up in the catch below; CanImport
                // keeps the command disabled in that case.
                this.Operation.SelectedNewFeatureName = this.SelectedNewFeature.Name;
                //Add dispatcher for operation. Without invoking dispatcher operation goes hungs 
                this.Operation.Dispatcher = Application.Current.Dispatcher;
                ImportProgressBarViewModel vm = new ImportProgressBarViewModel(ImportOperationType.Import);
                vm.EnableCancelButton = true;
                progressBarWindow = new ProgressBarWindow(vm);
                progressBarWindow.DataContext = vm;
                progressBarWindow.Owner = this.Window;
                progressBarWindow.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                vm.SearchRegFileOperation = this.Operation;
                vm.OperationRun();
                progressBarWindow.ShowDialog();
                // Only an import that ran to the end is pushed onto the undo history, and only
                // then is a Registry table update announced to table list listeners.
                if (!vm.SearchRegFileOperation.isCanceled)
                {
                    // Uses the backing field, which holds the instance the Operation getter
                    // created or returned above.
                    msi.UndoRedoHistory.Do(operation);
                    var tableListChangedEventArgs = new TableListChangedEventArgs(msi.Tables["Registry"], null, string.Empty, TableListChangeType.Update);
                    msi.OnTableListChanged(tableListChangedEventArgs);
                } 
            }
            catch
            {
                // On any failure the error text is shown, the progress window is closed if it was
                // created, and the method returns early, so the dialog stays open.
                this.ErrorText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorImportRegFile");
                if (progressBarWindow != null)
                {
                    progressBarWindow.Close();
                }
                return;
            }

            // Reached after both a finished and a cancelled import, so the dialog closes in either
            // case.
            if (this.WindowClose != null)
            {
                this.WindowClose(null, null);
            }
        }


        /// <summary>
        /// Add to CombinedFeature combobox added feature
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">e</param>
        private void RowAdded(object sender, EventArgs e)
        {
            // The sender must be the newly inserted MsiRow; it is kept on the operation and
            // offered in FeatureList with its Feature key and row index.
            MsiRow row = (MsiRow)sender;
            this.Operation.SelectedNewFeatureRow = row;
            ComboboxItem cItem = new ComboboxItem(row["Feature"].ToString(), row.IndexOf, true);
            
            this.FeatureList.Add(cItem);
        }

        /// <summary>
        /// Set resizeable parametrs and save them to the settings
        /// </summary>
        /// <param name="size">size</param>
        internal void SetWindowResized(Size size)
        {
            // Stores the size's string form in the general settings and saves them immediately on
            // each call.
            GeneralConfig.ImportRegFileSize = size.ToString();
            GeneralConfig.Save();
        }


        /// <summary>
        /// Gets or sets user interface Window
        /// </summary>
        public Window Window { get; set; }


        /// <summary>
        /// Gets or sets RegItem in datagrid user choose from UI
        /// </summary>
        public RegItem UIRegItem { get; set; }

        internal void GetWindowSize()
        {
            return;
        }

    }
}
