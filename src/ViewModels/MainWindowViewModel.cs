/*
 * Backs the main editor window: lazily created commands check the one open package held in
 * CurrentView, then open, save, transform, compare, validate or edit it. Opening runs from
 * OpenFile(object) to OpenFile(path, msiPath), then to CreateNewInstanceOrActivateExisted, which
 * decides whether this process or another instance handles the file, and then to OpenMsi, which
 * builds an Msi with a fresh UndoRedoHistory, subscribes its events and rebuilds the child
 * windows. Transforms are wrapped in a TransformOperation and handed to a modal progress window on
 * the UI dispatcher. Saving writes either the database or a transform, chosen by the shown file's
 * extension and the recorded transform operations, and then serializes the undo history into an
 * Operations folder under the user profile when auto-save is on. Only one package is held at a
 * time: OpenMsi returns at once while CurrentView is set, and only CloseCurrentMsi clears it.
 */
namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Resources;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Input;
    using System.Xml;
    using Tordadex.Common.Logging;
    using Tordadex.MsiEditor.Exceptions;
    using Tordadex.MsiEditor.Lookup.LookupMaps;
    using Tordadex.MsiEditor.Plugins;
    using Tordadex.MsiEditor.SoftValidation;
    using Tordadex.MsiEditor.UndoRedo;
    using Tordadex.MsiEditor.Wpf.Commands;
    using Tordadex.MsiEditor.Wpf.Configuration;
    using Tordadex.MsiEditor.Wpf.Controls;
    using Tordadex.MsiEditor.Wpf.Helpers;
    using Tordadex.MsiEditor.Wpf.Licensing;
    using Tordadex.MsiEditor.Wpf.Notifications;
    using Tordadex.MsiEditor.Wpf.Properties;
    using Tordadex.MsiEditor.Wpf.Views;
    using Microsoft.Win32;
    using TranslationByMarkupExtension;
    using Clipboard = System.Windows.Clipboard;
    using MenuItem = System.Windows.Controls.MenuItem;
    using MessageBox = System.Windows.MessageBox;
    using MouseEventArgs = System.Windows.Input.MouseEventArgs;
    using Window = System.Windows.Window;

    /// <summary>
    /// View model of the main window; its commands, tab state and child windows all act on the
    /// single package referenced by currentView.
    /// </summary>
    public class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Backing field for SelectedTabType; SelectedTabIndex exposes the same value as an int for
        /// the tab control binding.
        /// </summary>
        EditorTabType selectedTabType;

        /// <summary>
        /// Worker used only by ShowTableTips to look up table tips off the UI thread; ShowTableTips
        /// starts it only while it is idle, so clicks made while a lookup runs are dropped.
        /// </summary>
        private readonly BackgroundWorker bw = new BackgroundWorker();
        /// <summary>
        /// Single Find window created in the constructor and kept for the life of this view model;
        /// LoadFindViewWindow swaps its DataContext for each opened package and copies the search
        /// settings across.
        /// </summary>
        private FindWindow findWindow;
        private bool isBusy;
        private bool isLoading;

        /// <summary>
        /// Created on demand by UpdateChildWindows or SetSettings and then reused;
        /// ActiveScriptingForm only shows or unhides it.
        /// </summary>
        private ActiveScriptingWindow activeScriptingWindow;

        /// <summary>
        /// Progress window most recently created by ApplyTransformInThread; it is shown modally, so
        /// at most one is open from this view model at a time.
        /// </summary>
        ProgressBarWindow progressWindow;

        private AddFilesWindow addFilesWindow;

        System.Windows.WindowState state = WindowState.Normal;

        /// <summary>
        /// Rebuilt by UpdateChildWindows for each opened package and by OpenHistory for each loaded
        /// history, so it always wraps the history it was created with.
        /// </summary>
        OperationHistoryViewModel operationHistoryViewModel = null;
        ActiveScriptingViewModel activeScriptingVieModel = null;

        /// <summary>
        /// Operations history window shared by all packages; created by UpdateChildWindows or
        /// SetSettings, and ShowHistory does nothing while it is still null.
        /// </summary>
        OperationsHistory window = null;

        Command applyTransformCommand;

        Command activeScrCommand;

        Command closeMsiCommand;
        Command updateControls;
        Command changesFirstCommand;
        Command deleteRowCommand;

        LanguageType languageType;

        #region Commands

        Command exitCommand;
        Command openFileCommand;
        Command languageChangeCommand;
        Command findNextCommand;
        Command findPreviouseCommand;
        Command copyCellCommand;
        Command pasteCellCommand;
        Command cutRowCommand;
        Command copyRowCommand;
        Command pasteRowCommand;
        Command copyTableCommand;
        Command pasteTableCommand;
        Command saveOperationHistoryCommand;
        Command compareTwoMSICommand;
        Command openOperationHistoryCommand;
        Command showHistoryCommand;
        Command revertCellChangeCommand;
        Command optionsCommand;
        Command summaryInfoCommand;
        Command removeTransformCommand;
        Command saveAsFileCommand;
        Command saveFileCommand;
        Command saveTransformCommand;
        Command dropFileCommand;
        Command undoCommand;
        Command redoCommand;
        Command findCommand;
        Command addRowCommand;
        Command userGuideCommand;
        Command aboutComand;
        Command openProductPageCommand;
        Command newVersionDownloadCommand;
        Command openBuyNowPageCommand;
        Command openApsPageCommand;
        Command emailToSupportCommand;
        Command openLicenseAgreement;
        Command registrationCommand;
        Command closeWindowCommand;
        #endregion Commands

        /// <summary>
        /// Two lists persisted to separate paths: recentCubs holds custom cube files used for
        /// validation, recentFiles holds opened packages together with the transform applied to
        /// them.
        /// </summary>
        RecentFilesManager recentCubs = new RecentFilesManager(GeneralConfig.RecentValidationsPath);
        RecentFilesManager recentFiles = new RecentFilesManager(GeneralConfig.RecentFilesPath);

        /// <summary>
        /// The one open package. The CurrentView setter ignores null, so only CloseCurrentMsi,
        /// which writes this field directly, can clear it.
        /// </summary>
        MsiViewModel currentView;

        Command customValidateCommand;
        Command recentFilesCommand;

        /// <summary>
        /// Replaced by a new instance whenever OpenMsi or CompareCurrentMSIWith builds an Msi, so
        /// each package starts with an empty history.
        /// </summary>
        UndoRedoHistory undoRedoHistory;

        Command validateFullCUBCommand;
        Command validateVistaLogoCUBCommand;
        Command validateXPLogoCUBCommand;
        Command validateModuleCUBCommand;
        Command validateLogoCUBCommand;

        Command clearValidationResults;

        Command validateRecent;

        Command runPluginCommand;

        Command importFileCommand;

        Command addFilesCommand;
        Command addFolderCommand;
        
        /// <summary>
        /// Check state of the changes-first menu items; both are written as a side effect of
        /// CanChangesFirst and CanAllChangesFirst, so the check marks follow the selected table
        /// each time the commands are re-evaluated.
        /// </summary>
        bool isChangesIsFirst;
        bool isAllTablesChangesIsFirst;

        Command showTableTipsCommand;

        /// <summary>
        /// Set only from the UI callback in CheckVersion, once a newer version has been found.
        /// </summary>
        bool newVersionAvailable = false;
        string newVersionMenuItem;

        Command applySettingsCommand;
        /// <summary>
        /// Nullable so it can bind to a check box, but the setter never stores null.
        /// </summary>
        bool? isAutoSaveHistory;
        Command hideTableCommand;
        Command changesFirstAllCommand;

        #region properties

        /// <summary>
        /// Builds the Find window first, loads language and auto-save settings from GeneralConfig,
        /// wires the tips worker and starts the update check in the background.
        /// </summary>
        public MainWindowViewModel()
        {
            // Created before any package is open, so CanFindNext and CanFindPreviouse can read its
            // DataContext without a null check on the window.
            this.findWindow = new FindWindow();
            this.LanguageType = GeneralConfig.Language;
            this.IsAutoSaveHistory = GeneralConfig.IsAutoSaveHistory;

            this.bw.WorkerReportsProgress = false;
            this.bw.WorkerSupportsCancellation = true;
            this.bw.DoWork += bw_DoWork;

            // The task only starts an asynchronous download; its result is handled later in
            // CheckVersion, so the constructor returns without waiting for the network.
            var checkAvailableUpdates = new Task(this.CheckForUpdates);
            checkAvailableUpdates.Start();
        }

        /// <summary>
        /// Busy flag used by CanUndo, CanRedo, Undo and Redo to block history changes while one is
        /// running.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return this.isBusy;
            }
            set
            {
                this.isBusy = value;
                // Mouse.OverrideCursor is one global value that IsLoading writes as well, so
                // clearing either flag restores the normal cursor even while the other flag is
                // still true.
                Mouse.OverrideCursor = this.isBusy ? Cursors.Wait : null;
                this.OnPropertyChanged("IsBusy");
            }
        }

        /// <summary>
        /// Loading flag set by OpenMsi and CompareCurrentMSIWith and cleared by
        /// msi_ResetCursorEvent or the error paths.
        /// </summary>
        public bool IsLoading
        {
            get
            {
                return this.isLoading;
            }
            set
            {
                this.isLoading = value;
                Mouse.OverrideCursor = this.isLoading ? Cursors.Wait : null;
                this.OnPropertyChanged("IsLoading");
            }
        }

        /// <summary>
        /// Integer form of SelectedTabType for the tab control binding.
        /// </summary>
        public int SelectedTabIndex
        {
            get
            {
                return (int)this.SelectedTabType;
            }

            set
            {
                // Values outside EditorTabType, such as -1 when the control has no selection, are
                // ignored, so SelectedTabType keeps its previous tab.
                if (Enum.IsDefined(typeof(EditorTabType), value))
                {
                    this.SelectedTabType = (EditorTabType)value;
                }
            }
        }

        /// <summary>
        /// Window caption built from the translated "AppName" resource and the current file name.
        /// </summary>
        public string Title
        {
            get
            {
                string title = ResxTranslationProvider.TranslateFromResource("AppName");
                if (this.CurrentView == null)
                {
                    return title;
                }

                // IsChanged is tested first, so a changed read-only package shows "App -
                // setup.msi*" and the read-only suffix appears only when nothing is changed.
                if (this.CurrentView.IsChanged)
                {
                    return string.Format("{0} - {1}*", title, this.CurrentView.FileName);
                }
                else if (this.CurrentView.Msi.IsReadOnlyMode)
                {
                    return string.Format("{0} - {1}(Read Only)", title, this.CurrentView.FileName);
                }
                else
                {
                    return string.Format("{0} - {1}", title, this.CurrentView.FileName);
                }
            }
        }

        /// <summary>
        /// Read through CurrentView with no null check; CurrentViewTitleChanged raises it together
        /// with Title.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return this.CurrentView.Msi.IsReadOnlyMode;
            }
        }

        public bool NewVersionAvailable
        {
            get
            {
                return this.newVersionAvailable;
            }
            set
            {
                this.newVersionAvailable = value;
                this.OnPropertyChanged("NewVersionAvailable");
            }
        }

        public string NewVersionMenuItem
        {
            get
            {
                return this.newVersionMenuItem;
            }
            set
            {
                this.newVersionMenuItem = value;
                this.OnPropertyChanged("NewVersionMenuItem");
            }
        }

        /// <summary>
        /// Selected editor tab; a real change raises both property names and then refreshes the
        /// view that the new tab shows.
        /// </summary>
        public EditorTabType SelectedTabType
        {
            get
            {
                return this.selectedTabType;
            }
            set
            {
                // Assigning the same tab again does nothing, so none of the refresh work below
                // repeats.
                if (this.selectedTabType != value)
                {
                    this.selectedTabType = value;
                    this.OnPropertyChanged("SelectedTabType");
                    this.OnPropertyChanged("SelectedTabIndex");

                    if (this.CurrentView == null)
                    {
                        return;
                    }

                    if (this.selectedTabType == EditorTabType.TablesTab && this.CurrentView.TablesTab != null
                        && this.CurrentView.TablesTab.SelectedTableViewModel != null
                        && this.CurrentView.TablesTab.SelectedTableViewModel.Table != null)
                    {
                        // Queued at ApplicationIdle priority, so the layout update runs after the
                        // dispatcher has finished its higher-priority work for the tab switch.
                        Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
                        {
                            this.CurrentView.TablesTab.SelectedTableViewModel.Table.UpdateLayout();
                        }));
                    }

                    // The files, registry and properties tabs rebuild their views from the tables
                    // each time they are entered, so edits made in the tables tab show there.
                    if (this.selectedTabType == EditorTabType.FilesTab)
                    {
                        this.CurrentView.UpdateCustomFilesTable();
                    }

                    if (this.selectedTabType == EditorTabType.RegistryTab)
                    {
                        this.CurrentView.UpdateCustomRegistryTable();
                    }
                    
                    if (this.selectedTabType == EditorTabType.PropertiesTab)
                    {
                        this.CurrentView.UpdateCustomPropertiesTable();
                    }

                    // When the package flags that user filters must be applied again, the selected
                    // table and first selected row are remembered, the filters are applied on
                    // every table, and the row is selected again by its key values and index.
                    if (this.selectedTabType == EditorTabType.TablesTab && this.CurrentView.NeedToUpdateFiltersCheckedByUser)
                    {
                        string tableWithFiltersCheckedByUser = null;
                        MsiRowView selectedRowView = null;
                        // A missing tab, table view model or selection throws here; both locals
                        // then stay null and the reselection below is skipped.
                        try
                        {
                            tableWithFiltersCheckedByUser = this.CurrentView.Msi.SelectedTable;
                            selectedRowView = this.CurrentView.TablesTab.SelectedTableViewModel.SelectedRows.FirstOrDefault();
                        }
                        catch (NullReferenceException)
                        {
                            // nothing
                        }

                        foreach (MsiTable table in this.CurrentView.Msi.Tables)
                        {
                            table.DefaultView.ApplyFiltersCheckedByUser();
                        }

                        // The flag is cleared before reselecting, so the filters are applied only
                        // once per change.
                        this.CurrentView.NeedToUpdateFiltersCheckedByUser = false;
                        if (tableWithFiltersCheckedByUser != null && selectedRowView != null)
                        {
                            // Key values are passed as strings and the row is looked up again,
                            // because applying the filters may rebuild the table's view.
                            this.CurrentView.SelectTableRow(tableWithFiltersCheckedByUser, selectedRowView.Row.Keys.Select(o => o.ToString()).ToArray(), null, selectedRowView.IndexOf);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Menu caption for summary info; it switches to the "mniSummaryInfoBase" resource while a
        /// transform is applied, and the transform code raises this property again after applying.
        /// </summary>
        public string SummaryInfoMenuTitle
        {
            get
            {
                if (this.CurrentView == null)
                {
                    return ResxTranslationProvider.TranslateFromResource("mniSummaryInfo");
                }

                if (this.CurrentView is MsiViewModel currentMsiViewModel)
                {
                    if (currentMsiViewModel.IsTransformApplied)
                    {
                        return ResxTranslationProvider.TranslateFromResource("mniSummaryInfoBase");
                    }

                    return ResxTranslationProvider.TranslateFromResource("mniSummaryInfo");
                }

                return ResxTranslationProvider.TranslateFromResource("mniSummaryInfo");
            }
        }

        public bool IsChangesIsFirst
        {
            get
            {
                return this.isChangesIsFirst;
            }

            set
            {
                this.isChangesIsFirst = value;
                this.OnPropertyChanged("IsChangesIsFirst");
            }
        }

        public bool IsAllTablesChangesIsFirst
        {
            get
            {
                return this.isAllTablesChangesIsFirst;
            }

            set
            {
                this.isAllTablesChangesIsFirst = value;
                this.OnPropertyChanged("IsAllTablesChangesIsFirst");
            }
        }

     
        #region commands

        /// <summary>
        /// Every command property below creates its Command on the first read and caches it, so all
        /// bindings share one instance; the second delegate is the predicate that decides whether
        /// the command is enabled.
        /// </summary>
        public Command ApplyTransformCommand
        {
            get
            {
                if (this.applyTransformCommand == null)
                {
                    this.applyTransformCommand = new Command(param => this.ApplyTransform(), canExecute => this.CanApplyTransform());
                }

                return this.applyTransformCommand;
            }
        }

        public Command ActiveScrCommand
        {
            get
            {
                if (this.activeScrCommand == null)
                {
                    // Shares CanUseAddFiles with the add-files commands, so scripting is available
                    // only under the same conditions as adding files.
                    this.activeScrCommand = new Command(param => this.ActiveScriptingForm(), canExecute => this.CanUseAddFiles());
                }

                return this.activeScrCommand;
            }
        }

        public Command AboutCommand
        {
            get
            {
                return this.aboutComand ?? (this.aboutComand = new Command(param => this.AboutWindow(), null));
            }
        }

        public Command OpenProductPageCommand
        {
            get
            {
                return this.openProductPageCommand ?? (this.openProductPageCommand = new Command(param => this.ProductPage(), null));
            }
        }

        public Command NewVersionDownloadCommand
        {
            get
            {
                return this.newVersionDownloadCommand ?? (this.newVersionDownloadCommand = new Command(param => this.NewVersionDownload(), null));
            }
        }

        public Command OpenBuyNowCommand
        {
            get
            {
                return this.openBuyNowPageCommand ?? (this.openBuyNowPageCommand = new Command(param => this.BuyNowPage(), null));
            }
        }

        public Command OpenApsPageCommand
        {
            get
            {
                return this.openApsPageCommand ?? (this.openApsPageCommand = new Command(param => this.ApsPage(), null));
            }
        }

        public Command EmailToSupportCommand
        {
            get
            {
                return this.emailToSupportCommand ?? (this.emailToSupportCommand = new Command(param => this.EmailToSupport(), null));
            }
        }

        public Command OpenLicenseAgreementCommand
        {
            get
            {
                return this.openLicenseAgreement ?? (this.openLicenseAgreement = new Command(param => this.OpenLicense(), null));
            }
        }

        public Command RegistrationCommand
        {
            get
            {
                // Opens the same About window as AboutCommand.
                return this.registrationCommand ?? (this.registrationCommand = new Command(param => this.AboutWindow(), null));
            }
        }

        /// <summary>
        /// Reverts currently changed cell to initial value
        /// </summary>
        public Command RevertCellChangeCommand
        {
            get
            {
                if (this.revertCellChangeCommand == null)
                {
                    this.revertCellChangeCommand = new Command(
                        param => this.RevertCellChange(),
                        canExecute => this.CanRevertCellChange());
                }

                return this.revertCellChangeCommand;
            }
        }

        public Command AddFilesCommand
        {
            get
            {
                // The method group is passed, so the command parameter reaches AddFiles; AddFolder
                // below is wired the same way.
                return this.addFilesCommand ?? (this.addFilesCommand = new Command(this.AddFiles, canExecute => this.CanUseAddFiles()));
            }
        }

        public Command AddFolderCommand
        {
            get
            {
                return this.addFolderCommand ?? (this.addFolderCommand = new Command(this.AddFolder, canExecute => this.CanUseAddFiles()));
            }
        }

        /// <summary>
        /// Closes Msi
        /// </summary>
        public Command CloseMsiCommand
        {
            get
            {
                if (this.closeMsiCommand == null)
                {
                    // CloseMsi returns at once on a null parameter, so a binding must pass a
                    // non-null CommandParameter for the close to happen.
                    this.closeMsiCommand = new Command(this.CloseMsi, null);
                }

                return this.closeMsiCommand;
            }
        }

        /// <summary>
        /// Updates Controls like TabControl etc.
        /// </summary>
        public Command UpdateControls
        {
            get
            {
                if (this.updateControls == null)
                {
                    this.updateControls = new Command(this.CloseMsi, null);
                }

                return this.updateControls;
            }
        }

        /// <summary>
        /// Changes order, shows changed rows first
        /// </summary>
        public Command ChangesFirstCommand
        {
            get
            {
                if (this.changesFirstCommand == null)
                {
                    // CanChangesFirst also writes IsChangesIsFirst each time it runs, keeping the
                    // menu check in step with the selected table.
                    this.changesFirstCommand = new Command(param => this.ChangesFirst(), param => this.CanChangesFirst());
                }

                return this.changesFirstCommand;
            }
        }

        /// <summary>
        /// Changes order, shows changed rows first (for all tables)
        /// </summary>
        public Command ChangesFirstAllCommand
        {
            get
            {
                if (this.changesFirstAllCommand == null)
                {
                    // CanAllChangesFirst likewise writes IsAllTablesChangesIsFirst, which
                    // ChangesFirstAll reads to decide which tables to reorder.
                    this.changesFirstAllCommand = new Command(param => this.ChangesFirstAll(), param => this.CanAllChangesFirst());
                }

                return this.changesFirstAllCommand;
            }
        }
        
        public Command CompareTwoMSICommand
        {
            get
            {
                if (this.compareTwoMSICommand == null)
                {
                    // Enabled whenever a package is open; CompareCurrentMSIWith then asks about
                    // unsaved changes itself.
                    this.compareTwoMSICommand = new Command(param => this.CompareTwoMSI(), o => this.CurrentView != null);
                }

                return this.compareTwoMSICommand;
            }
        }

        public Command DeleteRowCommand
        {
            get
            {
                // The command parameter goes on to DeleteSelectedRowFromTable unchanged.
                return this.deleteRowCommand ?? (this.deleteRowCommand = new Command(param => this.DeleteRow(param), param => this.CanDeleteRow()));
            }
        }
                        
        public Command ExitCommand
        {
            get
            {
                if (this.exitCommand == null)
                {
                    // Exit has no predicate, so it is always available.
                    this.exitCommand = new Command(param => this.Exit());
                }

                return this.exitCommand;
            }
        }

        public Command OpenFileCommand
        {
            get
            {
                if (this.openFileCommand == null)
                {
                    // The parameter may be null (show a file dialog), a two-element string array
                    // (transform and database) or anything else, which is turned into a path with
                    // ToString.
                    this.openFileCommand = new Command(param => this.OpenFile(param));
                }

                return this.openFileCommand;
            }
        }

        public Command AddRowCommand
        {
            get
            {
                return this.addRowCommand ?? (this.addRowCommand = new Command(param => this.AddRow(), param => this.CanAddRow()));
            }
        }

        public Command OptionsCommand
        {
            get
            {
                if (this.optionsCommand == null)
                {
                    this.optionsCommand = new Command(param => this.OpenOptions());
                }

                return this.optionsCommand;
            }
        }

        public Command SummaryInfoCommand
        {
            get
            {
                if (this.summaryInfoCommand == null)
                {
                    this.summaryInfoCommand = new Command(param => this.EditSummaryInfo(), param => this.CanEditSummaryInfo());
                }

                return this.summaryInfoCommand;
            }
        }

        public Command RemoveTransformCommand
        {
            get
            {
                if (this.removeTransformCommand == null)
                {
                    this.removeTransformCommand = new Command(param => this.RemoveTransform(), canExecute => this.CanRemoveTransform());
                }

                return this.removeTransformCommand;
            }
        }

        public Command SaveAsFileCommand
        {
            get
            {
                if (this.saveAsFileCommand == null)
                {
                    this.saveAsFileCommand = new Command(param => this.SaveAsMsi(), canExecute => this.CanSaveAsMsi());
                }

                return this.saveAsFileCommand;
            }
        }

        public Command SaveOperationHistoryCommand
        {
            get
            {
                // Saving the history is enabled whenever there is anything to undo or redo.
                return this.saveOperationHistoryCommand ?? (this.saveOperationHistoryCommand = new Command(this.SaveOperationsHistory, canExecute => this.CanUndo() || this.CanRedo()));
            }
        }

        public Command OpenOperationHistoryCommand
        {
            get
            {
                // Enabled under the same condition as copying a table.
                return this.openOperationHistoryCommand ?? (this.openOperationHistoryCommand = new Command(this.OpenOperationsHistory, canExecute => this.CanCopyTable()));
            }
        }

        public Command ShowHistoryCommand
        {
            get
            {
                // Showing the history needs the same condition as saving it.
                return this.showHistoryCommand ?? (this.showHistoryCommand = new Command(this.ShowHistory, canExecute => this.CanRedo() || this.CanUndo()));
            }
        }

        public Command SaveFileCommand
        {
            get
            {
                if (this.saveFileCommand == null)
                {
                    this.saveFileCommand = new Command(param => this.SaveMsi(), canExecute => this.CanSaveMsi());
                }

                return this.saveFileCommand;
            }
        }
        
        public Command SaveTransformCommand
        {
            get
            {
                if (this.saveTransformCommand == null)
                {
                    this.saveTransformCommand = new Command(param => this.SaveTransform(), canExecute => this.CanSaveTransform());
                }

                return this.saveTransformCommand;
            }
        }

        public Command DropFileCommand
        {
            get
            {
                if (this.dropFileCommand == null)
                {
                    // Always enabled; DropFile itself sorts the dropped paths and ignores anything
                    // it does not recognise.
                    this.dropFileCommand = new Command(this.DropFile, canExecute => true);
                }

                return this.dropFileCommand;
            }
        }

        public Command UndoCommand
        {
            get
            {
                if (this.undoCommand == null)
                {
                    this.undoCommand = new Command(param => this.Undo(), canExecute => this.CanUndo());
                }

                return this.undoCommand;
            }
        }
        
        public Command RedoCommand
        {
            get
            {
                if (this.redoCommand == null)
                {
                    this.redoCommand = new Command(param => this.Redo(), canExecute => this.CanRedo());
                }

                return this.redoCommand;
            }
        }

        public Command LanguageChangeCommand
        {
            get
            {
                if (this.languageChangeCommand == null)
                {
                    // The parameter is a language name string; LanguageChange maps it to a
                    // culture.
                    this.languageChangeCommand = new Command(param => this.LanguageChange(param), canExecute => true);
                }

                return this.languageChangeCommand;
            }
        }


        /// <summary>
        /// Selected UI language, bound to the language menu.
        /// </summary>
        public LanguageType LanguageType
        {
            get
            {
                return this.languageType;
            }

            set
            {
                this.languageType = value;
                this.OnPropertyChanged("LanguageType");
            }
        }

        public Command CustomValidateCommand
        {
            get
            {
                return this.customValidateCommand ?? (this.customValidateCommand = new Command(param => this.CustomValidate(), canExecute => this.CanValidate()));
            }
        }

        public Command ValidateFullCUBCommand
        {
            get
            {
                // Each validation command passes a fixed cube file name that Validate looks up in
                // the Validation folder next to the executable; the four commands that follow
                // differ only in that name.
                return this.validateFullCUBCommand ?? (this.validateFullCUBCommand = new Command(param => this.Validate("darice.cub", param), canExecute => this.CanValidate()));
            }
        }

        public Command ValidateVistaLogoCUBCommand
        {
            get
            {
                return this.validateVistaLogoCUBCommand ?? (this.validateVistaLogoCUBCommand = new Command(param => this.Validate("Vstalogo.cub", param), canExecute => this.CanValidate()));
            }
        }

        public Command ValidateXPLogoCUBCommand
        {
            get
            {
                return this.validateXPLogoCUBCommand ?? (this.validateXPLogoCUBCommand = new Command(param => this.Validate("XPlogo.cub", param), canExecute => this.CanValidate()));
            }
        }

        public Command ValidateModuleCUBCommand
        {
            get
            {
                return this.validateModuleCUBCommand ?? (this.validateModuleCUBCommand = new Command(param => this.Validate("mergemod.cub", param), canExecute => this.CanValidate()));
            }
        }

        public Command ValidateLogoCUBCommand
        {
            get
            {
                return this.validateLogoCUBCommand ?? (this.validateLogoCUBCommand = new Command(param => this.Validate("logo.cub", param), canExecute => this.CanValidate()));
            }
        }

        public Command ValidateRecent
        {
            get
            {
                // The parameter is the clicked menu item; RecentValidate uses its Header text to
                // find the stored cube path.
                return this.validateRecent ?? (this.validateRecent = new Command(param => this.RecentValidate(param), canExecute => this.CanValidate()));
            }
        }        
        
        public Command ClearValidationResults
        {
            get
            {
                return this.clearValidationResults ?? (this.clearValidationResults = new Command(param => this.ClearValidation(), canExecute => this.CanClearValidation()));
            }
        }

        public Command RunPluginCommand
        {
            get
            {
                // The parameter is the clicked menu item, whose Header must equal a plugin's Name.
                return this.runPluginCommand ?? (this.runPluginCommand = new Command(param => this.RunPlugin(param), canExecute => this.CanRunPlugin()));
            }
        }
        

        public Command CopyCellCommand
        {
            get
            {
                if (this.copyCellCommand == null)
                {
                    this.copyCellCommand = new Command(param => this.CopyCell(), canExecute => this.CanCopyCell());
                }

                return this.copyCellCommand;
            }
        }

        public Command PasteCellCommand
        {
            get
            {
                if (this.pasteCellCommand == null)
                {
                    this.pasteCellCommand = new Command(param => this.PasteCell(), canExecute => this.CanPasteCell());
                }

                return this.pasteCellCommand;
            }
        }

        public Command CutRowCommand
        {
            get
            {
                if (this.cutRowCommand == null)
                {
                    this.cutRowCommand = new Command(param => this.CutRow(), canExecute => this.CanCutRow());
                }

                return this.cutRowCommand;
            }
        }

        public Command CopyRowCommand
        {
            get
            {
                if (this.copyRowCommand == null)
                {
                    this.copyRowCommand = new Command(param => this.CopyRow(), canExecute => this.CanCopyRow());
                }

                return this.copyRowCommand;
            }
        }

        public Command PasteRowCommand
        {
            get
            {
                if (this.pasteRowCommand == null)
                {
                    this.pasteRowCommand = new Command(param => this.PasteRow(), canExecute => this.CanPasteRow());
                }

                return this.pasteRowCommand;
            }
        }

        public Command CopyTableCommand
        {
            get
            {
                if (this.copyTableCommand == null)
                {
                    this.copyTableCommand = new Command(param => this.CopyTable(), canExecute => this.CanCopyTable());
                }

                return this.copyTableCommand;
            }
        }

        public Command PasteTableCommand
        {
            get
            {
                if (this.pasteTableCommand == null)
                {
                    this.pasteTableCommand = new Command(param => this.PasteTable(), canExecute => this.CanPasteTable());
                }

                return this.pasteTableCommand;
            }
        }
        
        public Command ShowTableTipsCommand
        {
            get
            {
                if (this.showTableTipsCommand == null)
                {
                    this.showTableTipsCommand = new Command(param => this.ShowTableTips());
                }

                return this.showTableTipsCommand;
            }
        }
        
        public Command FindCommand
        {
            get
            {
                if (this.findCommand == null)
                {
                    this.findCommand = new Command(param => this.Find(), canExecute => this.CanFind());
                }

                return this.findCommand;
            }
        }

        public Command FindNextCommand
        {
            get
            {
                if (this.findNextCommand == null)
                {
                    this.findNextCommand = new Command(param => this.FindNext(), canExecute => this.CanFindNext());
                }

                return this.findNextCommand;
            }
        }

        public Command FindPreviouseCommand
        {
            get
            {
                if (this.findPreviouseCommand == null)
                {
                    this.findPreviouseCommand = new Command(param => this.FindPreviouse(), canExecute => this.CanFindPreviouse());
                }

                return this.findPreviouseCommand;
            }
        }

        public Command RecentFileCommand
        {
            get
            {
                if (this.recentFilesCommand == null)
                {
                    // The parameter is the clicked menu item, whose Header is the RecentFile
                    // record to open.
                    this.recentFilesCommand = new Command(param => this.OpenRecentFile(param), canExecute => true);
                }

                return this.recentFilesCommand;
            }
        }

        public Command ImportRegFileCommand
        {
            get
            {
                if (this.importFileCommand == null)
                {
                    this.importFileCommand = new Command(param => this.ImportRegFile(), canExecute => this.CanImportRegFile());
                }

                return this.importFileCommand;
            }
        }

        public Command CloseWindowCommand
        {
            get
            {
                // Receives the window's closing event arguments, so CloseWindow can cancel the
                // close when the user picks Cancel.
                return this.closeWindowCommand ?? (this.closeWindowCommand = new Command(this.CloseWindow));
            }
        }

        #endregion commands

        /// <summary>
        /// The package shown in the window; the setter moves the TitleChanged subscription from the
        /// old view to the new one and raises the changes for CurrentView and Title.
        /// </summary>
        public MsiViewModel CurrentView
        {
            get
            {
                return this.currentView;
            }
            set
            {
                // Assigning null is ignored, so bindings can never clear the package;
                // CloseCurrentMsi clears the field directly.
                if (value == null)
                {
                    return;
                }

                if (this.currentView != null)
                {
                    // Unsubscribed before the new view is stored, so a replaced view no longer
                    // raises title updates on this window.
                    this.currentView.TitleChanged -= this.CurrentViewTitleChanged;
                }

                this.currentView = value;
                this.currentView.TitleChanged += this.CurrentViewTitleChanged;
                this.currentView.SelectTableByName(string.Empty);
                this.OnPropertyChanged("CurrentView");
                this.OnPropertyChanged("Title");
            }
        }

        /// <summary>
        /// A new collection copied from GeneralConfig.PluginList on every read, so RunPlugin's two
        /// reads each work on a fresh copy.
        /// </summary>
        public ObservableCollection<PluginListItem> Plugins
        {
            get
            {
                return new ObservableCollection<PluginListItem>(GeneralConfig.PluginList);
            }
        }

        /// <summary>
        /// Null only when the manager is null; the bound menu then shows no entries.
        /// </summary>
        public ObservableCollection<RecentFile> RecentFiles
        {
            get
            {
                return this.recentFiles != null ? this.recentFiles.RecentFiles : null;
            }
        }

        public ObservableCollection<RecentFile> RecentCubes
        {
            get
            {
                return this.recentCubs != null ? this.recentCubs.RecentFiles : null;
            }
        }

        /// <summary>
        /// Read straight from the license details on every call, with no caching.
        /// </summary>
        public bool IsLicensed
        {
            get
            {
                return TordadexLicense.Details.IsLicensed;
            }
        }

        #endregion properties

        public Command UserGuideCommand
        {
            get
            {
                return this.userGuideCommand ?? (this.userGuideCommand = new Command(param => this.OpenUserGuide(), null));
            }
        }
        
        public Command ApplySettingsCommand
        {
            get
            {
                return this.applySettingsCommand ?? (this.applySettingsCommand = new Command(param => this.ApplySettings(), null));
            }
        }

        /// <summary>
        /// Copies the bound check box value to GeneralConfig and saves it, so it affects the next
        /// save and history load.
        /// </summary>
        private void ApplySettings()
        {
            GeneralConfig.IsAutoSaveHistory = this.IsAutoSaveHistory; 
            GeneralConfig.Save();
        }
        
        /// <summary>
        /// Bound auto-save setting; null is stored as false, so a three-state check box cannot
        /// leave it undecided. GeneralConfig.IsAutoSaveHistory stays nullable, and the save methods
        /// treat null there like true.
        /// </summary>
        public bool? IsAutoSaveHistory
        {
            get
            {
                return this.isAutoSaveHistory;
            }

            set
            {
                this.isAutoSaveHistory = value ?? false;
                this.OnPropertyChanged("IsAutoSaveHistory");
            }
        }

        /// <summary>
        /// Both document commands resolve a path in the application folder and open it through
        /// OpenInExplorer.
        /// </summary>
        private void OpenUserGuide()
        {
            this.OpenInExplorer(@"Docs\MSI Editor user manual.xps");
        }

        private void OpenLicense()
        {
            this.OpenInExplorer(@"Docs\MSI Editor license agreement.xps");
        }

        /// <summary>
        /// Passes the resolved path to explorer.exe as its argument, so the shell opens the file
        /// with the handler registered for its type.
        /// </summary>
        private void OpenInExplorer(string appFolderRelativePath)
        {
            var pathToPdfFile = GeneralConfig.GetPathInAppFolder(appFolderRelativePath);
            var pdfFileHandler = new Process { StartInfo = { FileName = "explorer.exe", Arguments = pathToPdfFile } };
            pdfFileHandler.Start();
        }

        /// <summary>
        /// Switches the UI language at run time and persists the choice; "German" selects de-DE,
        /// and "English" or any other non-empty text selects en-US.
        /// </summary>
        public void LanguageChange(object arg)
        {
            // Empty text returns before anything is changed, so the current language stays in
            // effect.
            if (string.IsNullOrEmpty(arg.ToString()))
            {
                return;
            }

            switch (arg.ToString())
            {
                case "English":
                    this.LanguageType = LanguageType.English;
                    // Each branch sets the bound property, the live translation culture and the
                    // saved setting, in that order, then writes the configuration to disk.
                    TranslationManager.Instance.CurrentLanguage = new System.Globalization.CultureInfo("en-US");
                    GeneralConfig.Language = LanguageType.English;
                    GeneralConfig.Save();
                    break;
                case "German":
                    this.LanguageType = LanguageType.German;
                    TranslationManager.Instance.CurrentLanguage = new System.Globalization.CultureInfo("de-DE") ;
                    GeneralConfig.Language = LanguageType.German;
                    GeneralConfig.Save();
                    break;
                default:
                    this.LanguageType = LanguageType.English;
                    TranslationManager.Instance.CurrentLanguage = new System.Globalization.CultureInfo("en-US");
                    GeneralConfig.Language = LanguageType.English;
                    GeneralConfig.Save();
                    break;
            }
        }

        /// <summary>
        /// Adapter with the Msi event's signature, subscribed in OpenMsi, that forwards transform
        /// requests raised by the package.
        /// </summary>
        private void MsiApplyTransformInTheadEvent(TransformOperation operation)
        {
            this.ApplyTransformInThread(operation);
        }
        
        /// <summary>
        /// Runs on the task started in the constructor and only begins the download; CheckVersion
        /// handles the reply.
        /// </summary>
        private void CheckForUpdates()
        {
            WebClient w = new WebClient();
            w.DownloadStringCompleted += this.CheckVersion;
            w.DownloadStringAsync(new Uri(GeneralConfig.ProductPadUrl));
        }

        /// <summary>
        /// Reads the pad XML from the update server and, when it names a newer version, raises the
        /// notification and enables the download menu item.
        /// </summary>
        private void CheckVersion(object sender, DownloadStringCompletedEventArgs e)
        {
            // Network failures end the check silently; the user sees nothing.
            if (e.Error != null)
            {
                return;
            }

            var doc = new XmlDocument();
            // With no resolver the parser does not fetch external resources referenced by the
            // document.
            doc.XmlResolver = null;
            try
            {
                doc.LoadXml(e.Result);
            }
            catch (XmlException)
            {
                return;
            }
            var versionNodes = doc.GetElementsByTagName("Program_Version");
            XmlNodeList downloadNodes = doc.GetElementsByTagName("Primary_Download_URL");

            // Only the first Program_Version element is used. A value that Version cannot parse
            // ends the check like a missing one.
            if (versionNodes.Count == 0)
            {
                return;
            }

            var assembly = Assembly.GetExecutingAssembly();
            Version currentVersion = assembly.GetName().Version;

            Version verSer;
            if (!Version.TryParse(versionNodes[0].InnerText, out verSer) || verSer <= currentVersion)
            {
                return;
            }

            // The UI properties and the notification are set through DispatcherHelper, because
            // this completion handler is not tied to the UI thread.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    this.NewVersionAvailable = true;
                    NotificationSupervisor.ShowCommonNotification(ResxTranslationProvider.TranslateFromResource("NewVersionAvailableTitle"), string.Format(ResxTranslationProvider.TranslateFromResource("NewVersionAvailableDescription"), verSer), IconType.Notification, true);

                    if (downloadNodes.Count > 0)
                    {
                        // The download URL is replaced only when the pad provides one; otherwise
                        // NewVersionDownload opens the value DownloadProductUrl already held.
                        GeneralConfig.DownloadProductUrl = downloadNodes[0].InnerText;
                    }

                    // Menu text is the translated "miDownloadNewVersion" text, a space and the
                    // version, for example "... 3.2.1".
                    this.NewVersionMenuItem = ResxTranslationProvider.TranslateFromResource("miDownloadNewVersion") + " " + verSer;
                });
        }

        /// <summary>
        /// Handler for the view's TitleChanged event; it refreshes the caption and the read-only
        /// flag together.
        /// </summary>
        private void CurrentViewTitleChanged()
        {
            this.OnPropertyChanged("Title");
            this.OnPropertyChanged("IsReadOnly");
        }

        /// <summary>
        /// Adds a row to the selected table; it does nothing without a package or selected table,
        /// and CanAddRow also limits it to the tables tab and to writable, non-system tables.
        /// </summary>
        private void AddRow()
        {
            var viewModel = this.CurrentView;
            if (viewModel == null)
            {
                return;
            }

            var tableViewModel = viewModel.TablesTab.SelectedTableViewModel;
            if (tableViewModel == null)
            {
                return;
            }

            tableViewModel.AddRowToTable();
        }

        /// <summary>
        /// Forwards the command parameter to the selected table view model; CanDeleteRow has
        /// already checked for a selected row that is not yet deleted.
        /// </summary>
        private void DeleteRow(object parameter)
        {
            var viewModel = this.CurrentView;
            if (viewModel == null)
            {
                return;
            }
            
            var tableViewModel = viewModel.TablesTab.SelectedTableViewModel;
            if (tableViewModel == null)
            {
                return;
            }
            
            tableViewModel.DeleteSelectedRowFromTable(parameter);
        }
        
        /// <summary>
        /// Lets the user pick a .mst file, starting in the folder of the original database, and
        /// passes it to CheckIfMsiChangedAndApplyTransform.
        /// </summary>
        private void ApplyTransform()
        {
            var viewModel = this.CurrentView;
            if (viewModel == null)
            {
                return;
            }

            var openFileDialog = new OpenFileDialog { Filter = "Msi Transforms (.mst)|*.mst" };
            openFileDialog.InitialDirectory = Path.GetDirectoryName(viewModel.Msi.OriginalMsiFilePath);

            // The file is checked again after the dialog, so a path typed into the dialog that
            // does not exist is dropped.
            if (openFileDialog.ShowDialog() == true && File.Exists(openFileDialog.FileName))
            {
                this.CheckIfMsiChangedAndApplyTransform(openFileDialog.FileName);
            }
        }

        /// <summary>
        /// Applies a transform to the open package, first asking what to do with unsaved edits.
        /// </summary>
        private void CheckIfMsiChangedAndApplyTransform(string transformPath)
        {
            var viewModel = this.CurrentView;
            string tableName = viewModel.GetSelectedTableName();
            // Selects the currently selected table again by name before the transform changes the
            // tables.
            viewModel.SelectTableByName(tableName);

            // Unchanged package: the transform is applied at once and empty tables are shown, so
            // tables the transform adds or empties stay visible.
            if (viewModel.IsChanged == false)
            {
                this.ApplyTransform(viewModel.Msi, transformPath);
                viewModel.ShowEmptyTables = true;
            }
            else
            {
                var infoWindow = new InfoWindow();
                infoWindow.Title = "MSI Editor";
                infoWindow.Message = "Merge Changes with Transform/Save Changes and apply Transform to origin MSI/\r\nCancel Changes and apply Transform to origin MSI/Cancel?";
                infoWindow.Buttons.Add("merge", "Merge");
                infoWindow.Buttons.Add("save", "Save");
                infoWindow.Buttons.Add("cancelchanges", "Cancel changes");
                infoWindow.Buttons.Add("cancel", "Cancel");

                // Answers: merge lays the transform over the current edits; save writes them
                // first; cancelchanges reloads the database from disk, which drops the edits;
                // cancel or closing the dialog returns without touching anything.
                var infoWindowResult = infoWindow.ShowDialog();
                switch (infoWindowResult)
                {
                    case "merge":
                        this.MergeTransform(viewModel, transformPath);
                        break;
                    case "save":
                        this.SaveMsi();
                        this.ApplyTransform(viewModel.Msi, transformPath);
                        break;
                    case "cancelchanges":
                        this.ReopenMsi();
                        this.ApplyTransform(viewModel.Msi, transformPath);
                        break;
                    case "cancel":
                    default:
                        return;
                }
            }

            // Raised after every path except cancel, because applying a transform changes the
            // summary info menu caption.
            this.OnPropertyChanged("SummaryInfoMenuTitle");
        }

        /// <summary>
        /// Waits for the package's lookup data, then wraps the transform in a TransformOperation
        /// and runs it through the progress window.
        /// </summary>
        public void ApplyTransform(Msi msi, string fileName)
        {
            int i = 0;
           
            // Polls every 500 ms for at most 25 tries, about 12.5 seconds, sleeping on the calling
            // thread; after that it goes on even when lookups are still not loaded.
            while (msi.LookupHelper.IsLoaded == false)
            {
                Thread.Sleep(500);
                i++;
                if (i == 25)
                {
                    break;
                }
            }

            var transformOperation = new TransformOperation(msi, fileName);
            this.ApplyTransformInThread(transformOperation);
            
            this.OnPropertyChanged("SummaryInfoMenuTitle");
        }
                
        /// <summary>
        /// Shows a modal progress window that receives the operation; the work is queued on the UI
        /// dispatcher, so this method returns before the transform finishes.
        /// </summary>
        public void ApplyTransformInThread(TransformOperation transformOperation)
        {
            var viewModel = this.CurrentView;

            // Without a package there is nowhere to show progress, so the request is dropped.
            if (viewModel == null)
            {
                return;
            }
            
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                var progressBar =
                        new ProgressBarViewModel(
                            100,
                            ResxTranslationProvider.TranslateFromResource("MessageTransformApplying"),
                            viewModel,
                            transformOperation);

                this.progressWindow = new ProgressBarWindow(progressBar);

                // The window is owned by the main window only when that window is active;
                // otherwise it is centred on the screen.
                if (GeneralConfig.MainWindow.IsActive)
                {
                    this.progressWindow.Owner = (Window)GeneralConfig.MainWindow;
                }
                else
                {
                    this.progressWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }

                // The database and transform pair goes into the recent list unless the operation
                // is flagged IsASOperation.
                if (this.recentFiles != null && transformOperation.IsASOperation == false)
                {
                    this.recentFiles.SaveRecentFileMst(viewModel.Msi.OriginalMsiFileName, transformOperation.FileName);
                } 

                // ShowDialog blocks inside the queued delegate until the progress window closes,
                // so the layout update below runs after the operation has ended.
                this.progressWindow.ShowDialog();
                viewModel.Msi.Tables[viewModel.Msi.SelectedTable].UpdateLayout();
            });
        }

        /// <summary>
        /// Handlers for the package's reopen events, subscribed in OpenMsi, MergeTransform and
        /// OpenHistory.
        /// </summary>
        internal void MsiNeedReopenMsi(Msi sender)
        {
            this.ReopenMsi();
        }

        internal void MsiMstNeedReopen(Msi sender)
        {
            this.ReopenMsiAndMst();
        }
        
        /// <summary>
        /// Transforms need an open, writable package.
        /// </summary>
        private bool CanApplyTransform()
        {
            return this.CurrentView != null && !this.CurrentView.Msi.IsReadOnlyMode;
        }

        /// <summary>
        /// Enabled only when the selected table has changes; each evaluation also copies the
        /// table's SortedByChanges state into IsChangesIsFirst for the menu check.
        /// </summary>
        private bool CanChangesFirst()
        {
            if (this.CurrentView == null)
            {
                return false;
            }

            var msi = this.CurrentView.Msi;
            if (msi.Tables[msi.SelectedTable] == null)
            {
                return false;
            }

            if (msi.Tables[msi.SelectedTable].TableState == MsiTableState.NotChanged)
            {
                return false;
            }
            else
            {
                this.IsChangesIsFirst = msi.Tables[msi.SelectedTable].DefaultView.SortedByChanges;
                return true;
            }            
        }

        /// <summary>
        /// Enabled when any table has changes. IsAllTablesChangesIsFirst becomes true only if every
        /// changed table is already sorted by changes; for example, one sorted changed table plus
        /// one unsorted changed table gives false.
        /// </summary>
        private bool CanAllChangesFirst()
        {
            if (this.CurrentView == null)
            {
                return false;
            }

            var msi = this.CurrentView.Msi;
            bool flag = msi.Tables.Any(item => item.TableState != MsiTableState.NotChanged);
            if (flag == false)
            {
                return false;
            }

            this.IsAllTablesChangesIsFirst = msi.Tables.Any(item => item.DefaultView.SortedByChanges == false && item.TableState != MsiTableState.NotChanged) == false;
                        
            return true;
        }
        
        /// <summary>
        /// Runs a ChangesFirstOperation on the selected table.
        /// </summary>
        private void ChangesFirst()
        {
            var viewModel = this.CurrentView;

            if (viewModel != null)
            {
                var op = new ChangesFirstOperation(viewModel.Msi.Tables[viewModel.Msi.SelectedTable]);
                op.Do();
            }
        }

        /// <summary>
        /// Runs ChangesFirstOperation on changed tables only: while IsAllTablesChangesIsFirst is
        /// false, on those not yet sorted by changes; while it is true, on those that are, so each
        /// state picks a different set of tables.
        /// </summary>
        private void ChangesFirstAll()
        {
            MsiViewModel viewModel = this.CurrentView;

            if (viewModel == null)
            {
                return;
            }

            foreach (MsiTable item in viewModel.Msi.Tables)
            {
                if (item.TableState == MsiTableState.NotChanged)
                {
                    continue;
                }

                if (!this.IsAllTablesChangesIsFirst)
                {
                    if (item.DefaultView.SortedByChanges == false)
                    {
                        var op = new ChangesFirstOperation(item);
                        op.Do();
                    }
                }
                else if (item.DefaultView.SortedByChanges)
                {
                    var op = new ChangesFirstOperation(item);
                    op.Do();
                }
            }                        
        }

        /// <summary>
        /// Assumes TablesTab and its selected table view model exist whenever a package is open.
        /// </summary>
        private bool IsRowSelected()
        {
            if (this.CurrentView != null)
            {
                var viewModel = this.CurrentView;
                bool flag = viewModel.TablesTab.SelectedTableViewModel.SelectedRowView != null;
                return flag;
            }

            return false;
        }

        /// <summary>
        /// True only when the single selected row view is marked Deleted; CanPasteCell uses it to
        /// refuse pasting into a deleted row.
        /// </summary>
        private bool IsRowDeleted()
        {
            if (this.CurrentView == null)
            {
                return false;
            }

            var viewModel = this.CurrentView;
            if (viewModel.TablesTab.SelectedTableViewModel.SelectedRowView != null)
            {
                bool flag = viewModel.TablesTab.SelectedTableViewModel.SelectedRowView.RowState ==
                            MsiRowState.Deleted;
                return flag;
            }

            return false;
        }

        /// <summary>
        /// True when no selected row is still alive, meaning every selected row is Deleted or New.
        /// An empty selection also gives true, so cutting is disabled with nothing selected.
        /// </summary>
        private bool IsAllRowsDeleted()
        {
            if (this.CurrentView == null)
            {
                return false;
            }

            var viewModel = this.CurrentView;
            var selectedRows = viewModel.TablesTab.SelectedTableViewModel.SelectedRows;
            if (selectedRows != null)
            {
                var flag = selectedRows.Any(x => x.RowState != MsiRowState.Deleted && x.RowState != MsiRowState.New);
                return !flag;
            }

            return false;
        }

        /// <summary>
        /// A cell counts as selected only with both a column and a row, in a non-system table and
        /// outside a binary column.
        /// </summary>
        private bool IsCellSelected()
        {
            if (this.CurrentView != null)
            {
                var viewModel = this.CurrentView;
                bool hasCoulumn = viewModel.TablesTab.SelectedTableViewModel.SelectedCellView.Column != null;
                bool hasRow = viewModel.TablesTab.SelectedTableViewModel.SelectedRowView != null;
                return hasCoulumn && hasRow && viewModel.TablesTab.SelectedTable.Table.IsSystem == false && viewModel.TablesTab.SelectedTableViewModel.IsBinaryColumn == false;
            }

            return false;
        }

        /// <summary>
        /// Checks whether the clipboard text can be pasted as rows into the selected table: lines
        /// split on Environment.NewLine, fields on tabs, one field for each column.
        /// </summary>
        private bool IsColumnsFit()
        {
            try
            {
                if (!Clipboard.ContainsText())
                {
                    return false;
                }

                var text = Clipboard.GetText();

                var rows = text.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                if (rows.Length == 0)
                {
                    return false;
                }

                var viewModel = this.CurrentView;
                var table = viewModel.TablesTab.SelectedTableViewModel.Table;

                for (int i = 0; i < rows.Length; i++)
                {
                    // Empty lines, such as the one after a trailing newline, are skipped rather
                    // than rejected.
                    if (!string.IsNullOrEmpty(rows[i]))
                    {
                        var rowItems = rows[i].Split('\t');
                        // Example: for a three-column table, "A\t5\t" has three fields and fits,
                        // while "A\t5" has two and fails.
                        if (rowItems.Length != table.Columns.Count)
                        {
                            return false;
                        }

                        for (int j = 0; j < rowItems.Length; j++)
                        {
                            // Binary columns cannot be filled from text, so any line that reaches
                            // one rejects the paste.
                            if (table.Columns[j].DataType == typeof(MsiBinary))
                            {
                                return false;
                            }

                            if (table.Columns[j].DataType == typeof(short))
                            {
                                // An empty field is allowed for an optional short column;
                                // otherwise it must parse, so "x" fails and "12" passes.
                                if (!table.Columns[j].ColumnInfo.IsRequired && string.IsNullOrEmpty(rowItems[j]))
                                {
                                    continue;
                                }

                                short result;
                                if (!short.TryParse(rowItems[j], out result))
                                {
                                    return false;
                                }
                            }

                            if (table.Columns[j].DataType == typeof(int))
                            {
                                // Integer columns follow the same rule: checked when required or
                                // when the field is not empty.
                                if (table.Columns[j].ColumnInfo.IsRequired || !string.IsNullOrEmpty(rowItems[j]))
                                {
                                    int result;
                                    if (!int.TryParse(rowItems[j], out result))
                                    {
                                        return false;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        private bool CanCopyCell()
        {
            return this.IsCellSelected();
        }

        private bool CanFind()
        {
            return this.CurrentView != null;
        }

        /// <summary>
        /// Both find predicates pass on the flags of the Find window's FindViewModel, so they
        /// follow the last search state.
        /// </summary>
        private bool CanFindNext()
        {
            if (this.CurrentView != null && this.findWindow.DataContext is FindViewModel findViewModel)
            {
                return findViewModel.CanFind;
            }

            return false;
        }

        private bool CanFindPreviouse()
        {
            if (this.CurrentView != null && this.findWindow.DataContext is FindViewModel findViewModel)
            {
                return findViewModel.CanPreviouse;
            }

            return false;
        }

        /// <summary>
        /// Assumes a selected table exists once a package is open.
        /// </summary>
        private bool IsSystemTable()
        {
            if (this.CurrentView == null)
            {
                return false;
            }

            var viewModel = this.CurrentView;
            return viewModel.TablesTab.SelectedTable.Table.IsSystem;
        }

        /// <summary>
        /// Pasting a cell needs text on the clipboard, a selected editable cell, a non-system
        /// table, a row that is not deleted and a writable package.
        /// </summary>
        private bool CanPasteCell()
        {
            if (this.CurrentView == null)
            {
                return false;
            }

            var viewModel = this.CurrentView;
            return Clipboard.ContainsText() && this.IsCellSelected() && !this.IsSystemTable() && !this.IsRowDeleted() && !viewModel.Msi.IsReadOnlyMode;
        }
        
        /// <summary>
        /// Cutting needs a selected row, a writable package, at least one selected row that is
        /// neither Deleted nor New, and a non-system table.
        /// </summary>
        private bool CanCutRow()
        {
            if (this.CurrentView == null)
            {
                return false;
            }

            var viewModel = this.CurrentView;
            return this.IsRowSelected() && !viewModel.Msi.IsReadOnlyMode && !this.IsAllRowsDeleted() && !this.IsSystemTable();
        }

        private bool CanCopyRow()
        {
            return this.IsRowSelected();
        }

        /// <summary>
        /// Pasting rows needs clipboard text that fits the selected table's columns, in a writable
        /// non-system table.
        /// </summary>
        private bool CanPasteRow()
        {
            if (this.CurrentView == null)
            {
                return false;
            }

            if (!Clipboard.ContainsText())
            {
                return false;
            }

            bool selectedTableViewModel = false;
            bool isReadOnlyMode = false;

            try
            {
                var viewModel = this.CurrentView;
                selectedTableViewModel = viewModel.TablesTab.SelectedTableViewModel != null;
                // This local is set to true when the package is not read-only, and the final test
                // requires it to be true.
                isReadOnlyMode = viewModel.Msi.IsReadOnlyMode == false;
            }
            catch
            {
                return false;
            }
            

            return selectedTableViewModel && this.IsColumnsFit() && !this.IsSystemTable() && isReadOnlyMode;
        }

        /// <summary>
        /// Delegates to the table view model; missing tab objects throw and are read as disabled.
        /// </summary>
        private bool CanCopyTable()
        {
            var viewModel = this.CurrentView;
            if (viewModel == null)
            {
                return false;
            }

            try
            {
                if (viewModel.TablesTab.SelectedTableViewModel.Table == null)
                {
                    return false;
                }

                return viewModel.TablesTab.SelectedTableViewModel.CanCopyTable();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Enabled only when the clipboard holds XML that starts with "&lt;?xml", contains
        /// "&lt;MsiTableInfo" and deserializes as MsiTableInfo; the whole document is deserialized
        /// on each evaluation and the result discarded.
        /// </summary>
        private bool CanPasteTable()
        {
            if (this.CurrentView == null)
            {
                return false;
            }

            if (!Clipboard.ContainsText())
            {
                return false;
            }

            var text = Clipboard.GetText();

            if (text.StartsWith("<?xml") && text.Contains("<MsiTableInfo"))
            {
                try
                {
                    using (var tableStringReader = new StringReader(text))
                    {
                        var deserializer = new System.Xml.Serialization.XmlSerializer(typeof(MsiTableInfo));
                        deserializer.Deserialize(tableStringReader);
                    }

                    // A readable table on the clipboard is still refused for a read-only package.
                    return !this.CurrentView.Msi.IsReadOnlyMode;
                }
                catch
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Removing a transform is refused during validation and needs the package to be marked as
        /// changed by a transform.
        /// </summary>
        private bool CanRemoveTransform()
        {
            var viewModel = this.CurrentView;
            if (viewModel == null)
            {
                return false;
            }

            if (viewModel.Msi.IsValidating)
            {
                return false;
            }

            return viewModel.Msi.ChangedByTransform;
        }

        private bool CanSaveAsMsi()
        {
            return this.CurrentView != null;
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this reads (IsChanged and not locked) or
        /// (fromHotKey and not locked): a hotkey save is allowed even with no changes, but a locked
        /// transform blocks both cases.
        /// </summary>
        public bool CanSaveMsi(bool fromHotKey = false)
        {
            if (this.CurrentView == null)
            {
                return false;
            }

            return this.CurrentView.IsChanged && !this.CurrentView.Msi.IsMstLocked || (fromHotKey && !this.CurrentView.Msi.IsMstLocked);
        }

        /// <summary>
        /// Saving a transform needs unsaved changes only; the extension and lock state are not
        /// checked here.
        /// </summary>
        private bool CanSaveTransform()
        {
            if (this.CurrentView == null)
            {
                return false;
            }

            return this.CurrentView.IsChanged;
        }

        /// <summary>
        /// Undo is blocked while IsBusy is set, so a running undo or redo cannot overlap another.
        /// </summary>
        public bool CanUndo()
        {
            return this.CurrentView != null ? this.CurrentView.Msi.UndoRedoHistory.CanUndo && !this.IsBusy : false;
        }

        private bool CanEditSummaryInfo()
        {
            return this.CurrentView != null;
        }

        /// <summary>
        /// Delegates to the selected table view model.
        /// </summary>
        private bool CanRevertCellChange()
        {
            if (this.CurrentView != null)
            {
                var viewModel = this.CurrentView;
                return viewModel.TablesTab.SelectedTableViewModel.CanRevertCellChange();
            }

            return false;
        }

        private void RevertCellChange()
        {
            this.CurrentView.TablesTab.SelectedTableViewModel.RevertCellChange();
        }

        /// <summary>
        /// Adding rows needs the tables tab, a selected table and a writable, non-system package
        /// table.
        /// </summary>
        private bool CanAddRow()
        {           
            if (this.CurrentView == null || this.SelectedTabType != EditorTabType.TablesTab)
            {
                return false;
            }

            var viewModel = this.CurrentView;
            var tableViewModel = viewModel.TablesTab.SelectedTableViewModel;
            
            if (tableViewModel == null)
            {
                return false;
            }

            if (tableViewModel.Table == null)
            {
                return false;
            }

            return !tableViewModel.Table.IsSystem && !viewModel.Msi.IsReadOnlyMode;
        }

        /// <summary>
        /// Deleting also needs a selected row whose state is not already Deleted.
        /// </summary>
        private bool CanDeleteRow()
        {
            if (this.CurrentView == null || this.SelectedTabType != EditorTabType.TablesTab)
            {
                return false;
            }

            var viewModel = this.CurrentView;
            var tableViewModel = viewModel.TablesTab.SelectedTableViewModel;
            
            if (tableViewModel == null)
            {
                return false;
            }

            return tableViewModel.SelectedRowView != null && tableViewModel.SelectedRowView.Row != null && tableViewModel.SelectedRowView.Row.RowState != MsiRowState.Deleted && !tableViewModel.Table.IsSystem && !viewModel.Msi.IsReadOnlyMode;
        }

        public bool CanRedo()
        {
            return this.CurrentView != null ? this.CurrentView.Msi.UndoRedoHistory.CanRedo && !this.IsBusy : false;
        }

        /// <summary>
        /// Cube files cannot be validated against another cube, so an open file with a ".cub"
        /// extension in any case, for example "checks.CUB", disables validation.
        /// </summary>
        private bool CanValidate()
        {
            if (this.CurrentView == null)
            {
                return false;
            }

            MsiViewModel viewModel = this.CurrentView;
            
            string extension = Path.GetExtension(viewModel.FileName);
            if (extension == null || extension.Equals(".cub", StringComparison.CurrentCultureIgnoreCase))
            {
                return false;
            }

            // Only one validation runs at a time per package.
            if (viewModel.Msi.IsValidating)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Closes the open package and forgets it so OpenMsi can open another: dependent windows
        /// first, then plugins, then the database, and only then is the field cleared.
        /// </summary>
        private void CloseCurrentMsi()
        {
            var viewModel = this.CurrentView;

            if (viewModel == null)
            {
                return;
            }

            foreach (var window in viewModel.DependentWindows)
            {
                window.Close();
            }

            viewModel.PluginHost.FinalizeAllPlugins();
            viewModel.Msi.Close();
            // The setter ignores null, so the closed package is let go here for OpenMsi to open
            // the next one.
            viewModel.TitleChanged -= this.CurrentViewTitleChanged;
            this.currentView = null;
        }

        /// <summary>
        /// Closes the package in response to a close command, asking about unsaved changes; a null
        /// parameter does nothing.
        /// </summary>
        private void CloseMsi(object parameter)
        {
            if (parameter == null)
            {
                return;
            }
            
            var viewModel = this.CurrentView;

            if (viewModel == null)
            {
                return;
            }
            
            // Plugins are finalized before the save prompt, so they have already been finalized
            // when the user answers Cancel.
            viewModel.PluginHost.FinalizeAllPlugins();
            
            if (viewModel.IsChanged)
            {
                // Yes saves through SaveMsi with no event arguments, No closes without saving, and
                // Cancel returns with the package still open.
                MessageBoxResult result = this.SaveWithWarning(viewModel, MessageBoxButton.YesNoCancel);
                if (result == MessageBoxResult.Yes)
                {
                    this.SaveMsi(null, viewModel);
                }
                else if (result == MessageBoxResult.Cancel)
                {
                    return;
                }
            }

            // Windows that depend on the package are closed before the database they read from.
            foreach (var window in viewModel.DependentWindows)
            {
                window.Close();
            }

            viewModel.Msi.Close();

            // CurrentView's setter ignores null and only CloseCurrentMsi clears it, so this temp
            // cleanup only runs when no package was ever shown.
            if (this.CurrentView == null)
            {
                try
                {
                    // Clears the package's working folder under the system temp path, files first
                    // and then subfolders with their contents; a locked file ends the loop and is
                    // only logged.
                    DirectoryInfo dir = new DirectoryInfo(Path.Combine(Path.GetTempPath(), viewModel.Msi.TempFolder));

                    foreach (FileInfo file in dir.GetFiles())
                    {
                        file.Delete();
                    }

                    foreach (DirectoryInfo subDirectory in dir.EnumerateDirectories())
                    {
                        subDirectory.Delete(true);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(LogLevel.Error, ex, "Junk file it temp folder can't be deleted (locked by some process)");
                }
                finally
                {
                    // A forced full collection runs in the finally and again at the end, so this
                    // path collects twice.
                    GC.Collect(2, GCCollectionMode.Forced);
                }
            }

            GC.Collect(2, GCCollectionMode.Forced);
        }

        /// <summary>
        /// Asks whether to save, naming the file that will be written; the answer is returned and
        /// nothing is saved here.
        /// </summary>
        private MessageBoxResult SaveWithWarning(MsiViewModel msiViewModel, MessageBoxButton boxButtons = MessageBoxButton.YesNoCancel)
        {
            string pathToSave = this.GetPahtToSave(msiViewModel);
            string message = string.Empty;
            
            // An empty target from GetPahtToSave means the changes would go to a new transform, so
            // the generic resource message is shown instead of a path.
            if (string.IsNullOrEmpty(pathToSave))
            {
                message = ResxTranslationProvider.TranslateFromResource("SaveChangesInNewTransfrom");
            }
            else
            {
                message = string.Format(Resources.ConfirmSaveOnExit, pathToSave);
            }

            var result =
                MessageBox.Show(
                    GeneralConfig.MainWindow,
                    message,
                    Resources.MessageTitleDefault,
                    boxButtons,
                    MessageBoxImage.Question);

            return result;
        }

        /// <summary>
        /// Finds the file a save would write: the database path when no transform is involved,
        /// otherwise the first applied transform, or empty when a new transform file is needed. A
        /// null view gives null.
        /// </summary>
        private string GetPahtToSave(MsiViewModel msiViewModel)
        {
            if (msiViewModel == null)
            {
                return null;
            }

            var operations = msiViewModel.Msi.UndoRedoHistory.GetTransfromOperations();
            if (operations.Count > 0 || msiViewModel.IsTransformApplied)
            {
                // Example: a transform applied on opening with no recorded transform operations,
                // or exactly one operation whose file matches it, both give that transform's path.
                if (operations.Count == 0 && msiViewModel.IsTransformApplied)
                {
                    return msiViewModel.FirstAppliedTransfrom;
                }
                else if (operations.Count == 1 && operations[0].FileName.Equals(msiViewModel.FirstAppliedTransfrom))
                {
                    return msiViewModel.FirstAppliedTransfrom;
                }

                // Two or more transform operations, or one for a different file, give empty, so
                // callers ask for a new transform.
                return string.Empty;
            }

            return msiViewModel.FilePath;
        }

        private void Exit()
        {
            var window = GeneralConfig.MainWindow;
            window.Close();
        }

        /// <summary>
        /// The clipboard methods below forward to the selected table view model; their predicates
        /// have already confirmed a package and selection.
        /// </summary>
        private void CopyCell()
        {
            var viewModel = this.CurrentView;

            viewModel.TablesTab.SelectedTableViewModel.CopyCell();
        }

        private void PasteCell()
        {
            var viewModel = this.CurrentView;

            viewModel.TablesTab.SelectedTableViewModel.PasteCell();
        }

        private void CutRow()
        {
            var viewModel = this.CurrentView;

            viewModel.TablesTab.SelectedTableViewModel.CutRow();
        }

        private void CopyRow()
        {
            var viewModel = this.CurrentView;

            viewModel.TablesTab.SelectedTableViewModel.CopyRow();
        }

        private void PasteRow()
        {
            var viewModel = this.CurrentView;

            viewModel.TablesTab.SelectedTableViewModel.PasteRow();
        }

        private void CopyTable()
        {
            var viewModel = this.CurrentView;
            viewModel.TablesTab.SelectedTableViewModel.CopyTable();
        }

        /// <summary>
        /// After pasting a table, the Find view model is refreshed with the package, so searches
        /// cover the new table.
        /// </summary>
        private void PasteTable()
        {
            var viewModel = this.CurrentView;

            viewModel.TablesTab.PasteTable();
            if (this.findWindow.DataContext is FindViewModel findViewModel)
            {
                findViewModel.Update(viewModel.Msi);
                this.findWindow.UpdateLayout();
            }
        }
        
        /// <summary>
        /// Tips are looked up on the worker so the window stays responsive; a request made while it
        /// is busy is ignored.
        /// </summary>
        private void ShowTableTips()
        {
            if (this.bw.IsBusy == false)
            {
                this.bw.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Runs on the worker thread and reads the selected table's name there, through
        /// CurrentView.
        /// </summary>
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            TipsServiceHelper.ShowMsiTableTips(this.CurrentView.TablesTab.SelectedTableViewModel.Table.TableName);
        }

        /// <summary>
        /// Handles the main window closing: it may save or cancel, then closes dependent windows,
        /// finalizes plugins and closes the database.
        /// </summary>
        private void CloseWindow(object e)
        {
            CancelEventArgs cancelArgs = e as CancelEventArgs;

            // The save prompt is skipped after an internal error and when nothing has changed.
            if (GeneralConfig.IsInternalErrorAppeared == false && this.CurrentView != null && this.CurrentView.IsChanged)
            {
                var viewModel = this.CurrentView;

                string pathToSave = this.GetPahtToSave(viewModel);
                string message = string.Empty;

                if (string.IsNullOrEmpty(pathToSave))
                {
                    message = ResxTranslationProvider.TranslateFromResource("SaveChangesInNewTransfrom");
                }
                else
                {
                    message = string.Format(Resources.ConfirmSaveOnExit, pathToSave);
                }

                var result =
                    MessageBox.Show(
                        GeneralConfig.MainWindow,
                        message,
                        Resources.MessageTitleDefault,
                        MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // The closing arguments are passed on, so a Cancel in SaveMsi's read-only
                    // dialog also cancels the window close.
                    this.SaveMsi(cancelArgs, viewModel);
                }
                else if (result == MessageBoxResult.Cancel)
                {
                    // Cancel stops the close before any window or plugin is touched.
                    cancelArgs.Cancel = true;
                    return;
                }
            }

            if (this.CurrentView != null)
            {
                foreach (var window in this.CurrentView.DependentWindows)
                {
                    window.Close();
                }

                this.CurrentView.PluginHost.FinalizeAllPlugins();
                this.CurrentView.Msi.Close();
            }
        }

        /// <summary>
        /// Applies a transform on top of the unsaved edits; when the transform conflicts with them,
        /// offers to save the edits elsewhere and apply the transform to a freshly opened original.
        /// </summary>
        private void MergeTransform(MsiViewModel viewModel, string fileName)
        {
            var operation = new TransformOperation(viewModel.Msi, fileName);

            try
            {
                // Each handler is removed before it is added, so repeated merges subscribe it
                // once.
                viewModel.Msi.NeedReopenMsi -= this.MsiNeedReopenMsi;
                viewModel.Msi.NeedReopenMsi += this.MsiNeedReopenMsi;

                viewModel.Msi.NeedReopenMsiMst -= this.MsiMstNeedReopen;
                viewModel.Msi.NeedReopenMsiMst += this.MsiMstNeedReopen;

                operation.ApplyTransformInThread = true;
                operation.Do();
                // Only the first transform is recorded, so GetPahtToSave and the save paths keep
                // aiming at it after later merges.
                if (string.IsNullOrEmpty(viewModel.FirstAppliedTransfrom))
                {
                    viewModel.FirstAppliedTransfrom = fileName;
                    viewModel.IsTransformApplied = true;
                }                
            }
            catch (MsiApplyTransformException)
            {
                var resultSaveAs = MessageBox.Show(
                        GeneralConfig.MainWindow,
                        string.Format(Resources.ErrorApplyTransformConflicts, fileName),
                        Resources.MessageTitleDefault,
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Question);

                if (resultSaveAs == MessageBoxResult.OK)
                {
                    // The original path is captured before Save As and is the file reopened
                    // afterwards, so the transform is applied to the original database rather than
                    // to the saved copy.
                    string primaryPath = viewModel.Msi.OriginalMsiFilePath;
                    // A cancelled Save As keeps the package open, with its changes.
                    if (!this.SaveAsMsi())
                    {
                        return;
                    }

                    this.CloseCurrentMsi();
                    this.OpenMsi(primaryPath, true);
                    viewModel = this.CurrentView;
                    if (viewModel != null)
                    {
                        this.ApplyTransform(viewModel.Msi, fileName);
                        viewModel.ShowEmptyTables = true;
                    }
                }                
            }
        }

        /// <summary>
        /// Decides which process opens a file, using a named mutex per file or per transform and
        /// database pair; returns true when the file is handled elsewhere, or false when this
        /// process should open it.
        /// </summary>
        private bool CreateNewInstanceOrActivateExisted(string openFilePath, string msiPath = null)
        {
            // The pair form joins both paths with "|", so the same transform on two different
            // databases gets two names.
            var mutexName = msiPath == null ? openFilePath : string.Format("{0}|{1}", openFilePath, msiPath);
            bool isUniqueInstance;
            string newMutexName = GeneralConfig.GetMutexName(mutexName);
            new Mutex(false, newMutexName, out isUniqueInstance);
            // Created new means no running instance holds this file. A process with no package
            // mutex of its own opens it itself; otherwise a new process of the same executable is
            // started with the file as its arguments.
            if (isUniqueInstance)
            {
                if (GeneralConfig.CurrentMutex == null)
                {
                    return false;
                }

                var processPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.GetFileName(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase));
                // Arguments for the new process: the quoted path, or for a pair, mst: followed by
                // the quoted transform and then the quoted database.
                var processArguments = msiPath == null ? string.Format("\"{0}\"", openFilePath) : string.Format("mst:\"{0}\" \"{1}\"", openFilePath, msiPath);

                var newProc = new Process { StartInfo = { FileName = processPath, Arguments = processArguments, UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory } };
                newProc.Start();

                return true;
            }

            // Another instance already holds the file, so its window is activated and the result
            // of that call is returned.
            return GeneralConfig.ActivateExistedWindow(mutexName);
        }

        /// <summary>
        /// Checks that the file exists and has a supported extension, routes transforms to OpenMst,
        /// and opens databases here unless another instance takes them.
        /// </summary>
        private void OpenFile(string filePath, string msiPath = null)
        {
            if (!File.Exists(filePath))
            {
                Logger.Log(LogLevel.Info, "Attempt to open not existing file '{0}'", filePath);
                return;
            }

            string extension = Path.GetExtension(filePath);
            if (string.IsNullOrEmpty(extension))
            {
                Logger.Log(LogLevel.Info, "Attempt to open file without extention '{0}'", filePath);
                return;
            }

            // Database, merge module, project and cube extensions open as packages; anything else
            // gets an error box and is not opened.
            switch (extension.ToLower())
            {
                case ".msi":
                case ".msm":
                case ".wsi":
                case ".ism":
                case ".cub":
                    break;
                case ".mst":
                    this.OpenMst(filePath, msiPath);
                    return;
                default:
                    MessageBox.Show(
                        GeneralConfig.MainWindow,
                        string.Format("Not supported extension '{0}'", extension),
                        "Unable to open file.",
                        MessageBoxButton.OK,
                        MessageBoxImage.Hand);
                    return;
            }

            if (this.CreateNewInstanceOrActivateExisted(filePath, msiPath))
            {
                // A process with no package shuts down once the file has been handed to another
                // instance; a process with a package just keeps it.
                if (this.CurrentView == null)
                {
                    Logger.Log(LogLevel.Info, string.Format("Shutdown this Application coz it already exists."));
                    Application.Current.Shutdown();
                    return;
                }
                else
                {
                    return;
                }
            }

            // The mutex is claimed before loading, so a second request for the same file finds
            // this instance.
            GeneralConfig.SetCurrentMutex(filePath);
            this.OpenMsi(filePath);
        }

        /// <summary>
        /// Opens a package into the empty window: a fresh history, event wiring, configuration,
        /// loading, then the child windows and the recent list. Returns at once while a package is
        /// open.
        /// </summary>
        private void OpenMsi(string filePath, bool checkHistory = true)
        {
            if (this.CurrentView != null)
            {
                return;
            }

            try
            {
                this.undoRedoHistory = new UndoRedoHistory();
                var msi = new Msi(this.undoRedoHistory, GeneralConfig.LookupConfiguration);
                if (msi.LookupConfig == null)
                {
                    NotificationSupervisor.ShowCommonNotification(ResxTranslationProvider.TranslateFromResource("ErrorReadXml"), ResxTranslationProvider.TranslateFromResource("ErrorLookupConfig"), IconType.Error);
                }

                // Subscribers left on the transform event are cleared before this view model adds
                // its own handler.
                msi.ApplyTransformInThreadClearSubscribers();
                msi.ApplyTransformInTheadEvent += this.MsiApplyTransformInTheadEvent;
                msi.NeedReopenMsi += this.MsiNeedReopenMsi;
                msi.NeedReopenMsiMst += this.MsiMstNeedReopen;
                msi.ResetCursorEvent += msi_ResetCursorEvent;
                
                this.ReadXmlConfiguration(msi);

                // Loading flags are set before Load and are cleared by msi_ResetCursorEvent when
                // the package reports it is ready.
                this.IsLoading = true;
                msi.IsLoading = true;
                msi.Load(filePath);

                MsiViewModel.RefreshMsi(msi);

                // LoadToEnd receives the UI dispatcher, so later loading can reach the UI thread.
                msi.LoadToEnd(Application.Current.Dispatcher);

                // Saved history is looked up only when checkHistory is true; when no history is
                // loaded, or the lookup is skipped as on the transform path, the history is
                // stamped with the package code.
                if (checkHistory)
                {
                    if (this.CheckAvaliableOperationHisory(msi.GetUnicIdentifier()) == false)
                    {
                        this.undoRedoHistory.PackageCode = msi.PackageCode;
                    }
                }
                else
                {
                    this.undoRedoHistory.PackageCode = msi.PackageCode;
                }

                this.UpdateChildWindows(msi);

                if (this.recentFiles != null)
                {
                    this.recentFiles.SaveRecentFile(filePath);
                }
            }
            catch (MsiOpenDatabaseException ex)
            {
                this.IsLoading = false;
                Logger.Log(LogLevel.Error, ex, "Unable to open msi file");
                MessageBox.Show(GeneralConfig.MainWindow, Properties.Resources.FileOpenFailed, Resources.MessageTitleError, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }      

        /// <summary>
        /// Loads the soft validation configuration into the package and warns when it cannot be
        /// read; opening goes on either way.
        /// </summary>
        private void ReadXmlConfiguration(Msi msi)
        {
            msi.SoftValidationConfig = new SoftValidationConfig(GeneralConfig.SoftValidationConfigXmlPath);

            if (!msi.SoftValidationConfig.IsLoaded)
            {
                NotificationSupervisor.ShowCommonNotification(ResxTranslationProvider.TranslateFromResource("ErrorReadXml"), ResxTranslationProvider.TranslateFromResource("ErrorSoftValidationConfig"), IconType.Error);
            }
        }

        /// <summary>
        /// Looks for a saved history in the Operations folder under the user profile; on a match it
        /// loads it in marked mode and returns true.
        /// </summary>
        private bool CheckAvaliableOperationHisory(string filename)
        {
            if (string.IsNullOrEmpty(filename))
            {
                return false;
            }

            string operationPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "MSI Editor", "Operations");
            if (!Directory.Exists(operationPath))
            {
                return false;
            }

            var viewModel = this.CurrentView;
            // Candidate files must carry the package's history extension in any case; the match is
            // on the file name without extension equal to the current package's identifier.
            var files = Directory.GetFiles(operationPath).Where(x => Path.GetExtension(x).Equals(viewModel.Msi.OperationHistoryExtension, StringComparison.CurrentCultureIgnoreCase)).ToList();
            if (files.Count == 0)
            {
                return false;
            }

            string matchFile = files.Where(p => Path.GetFileNameWithoutExtension(p).Equals(viewModel.Msi.GetUnicIdentifier())).FirstOrDefault();
            if (matchFile != null)
            {
                this.OpenHistory(matchFile, true);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Creates the history and scripting windows once, then gives them view models bound to the
        /// new package and its history.
        /// </summary>
        private void UpdateChildWindows(Msi msi)
        {
            if (this.window == null)
            {
                this.window = new OperationsHistory();
            }

            if (this.activeScriptingWindow == null)
            {
                this.activeScriptingWindow = new ActiveScriptingWindow();
            }

            this.operationHistoryViewModel = new OperationHistoryViewModel(msi.UndoRedoHistory, this.window);
            this.activeScriptingVieModel = new ActiveScriptingViewModel(this, this.activeScriptingWindow);
            this.activeScriptingWindow.DataContext = this.activeScriptingVieModel;
            
            this.LoadFindViewWindow(msi);
        }

        /// <summary>
        /// Keeps the one Find window but gives it a new view model for the new package, copying the
        /// previous search settings and visibility.
        /// </summary>
        private void LoadFindViewWindow(Msi msi)
        {
            if (this.findWindow == null)
            {
                this.findWindow = new FindWindow();
            }
            
            bool isWindowShowing = false;
            var context = this.findWindow.DataContext as FindViewModel;
            var findViewModel = new FindViewModel(msi);
            
            // Passing Settings in new created viewmodel
            this.SetFindModelSettings(context, findViewModel);

            if (context != null)
            {
                isWindowShowing = context.IsWindowShowing;
            }

            // The owner is set on each load, so the window stays above the main window after a
            // package change.
            this.findWindow.Owner = GeneralConfig.MainWindow;
            this.findWindow.DataContext = findViewModel;
            this.findWindow.UpdateEvents();
            this.findWindow.UpdateLayout();

            // A window that was visible for the previous package is shown again for the new one.
            if (isWindowShowing)
            {
                findViewModel.IsWindowShowing = isWindowShowing;
                this.findWindow.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Copies query, replacement and options from the previous Find view model; a missing
        /// previous model or unset three-state option gives empty text and false.
        /// </summary>
        private void SetFindModelSettings(FindViewModel context, FindViewModel findViewModel)
        {
            string query = string.Empty;
            string queryToReplace = string.Empty;
            bool useRegex = false;
            bool matchCase = false;
            bool isMatchWholeWord = false;

            if (context != null)
            {
                query = context.Query;
                queryToReplace = context.QueryToReplace;
                useRegex = (context.UseRegex.HasValue && context.UseRegex.Value) ? true : false;
                matchCase = (context.MatchCase.HasValue && context.MatchCase.Value) ? true : false;
                isMatchWholeWord = (context.MatchWholeWord.HasValue && context.MatchWholeWord.Value) ? true : false;
            }

            findViewModel.Query = query;
            findViewModel.QueryToReplace = queryToReplace;
            findViewModel.UseRegex = useRegex;
            findViewModel.MatchCase = matchCase;
            findViewModel.MatchWholeWord = isMatchWholeWord;
        }

        /// <summary>
        /// Opens a transform: finds its database, checks which instance handles the pair, opens the
        /// database without history and applies the transform.
        /// </summary>
        private void OpenMst(string filePath, string msiPath = null)
        {
            string directoryPath = Path.GetDirectoryName(filePath);
            string primaryPath = string.Empty;

            if (msiPath == null)
            {
                if (string.IsNullOrEmpty(directoryPath))
                {
                    return;
                }

                // Exactly one .msi next to the transform is used silently; none or several, for
                // example a.msi and b.msi, open a file dialog instead.
                var primaryFiles = Directory.GetFiles(directoryPath, "*.msi");
                if (primaryFiles.Length == 1)
                {
                    primaryPath = primaryFiles[0];
                }
                else
                {
                    var openFileDialog = new OpenFileDialog { Filter = "Windows Installer Database (*.msi)|*.msi" };
                    if (openFileDialog.ShowDialog() != true)
                    {
                        return;
                    }

                    primaryPath = openFileDialog.FileName;
                }
            }
            else
            {
                primaryPath = msiPath;
            }

            if (this.CreateNewInstanceOrActivateExisted(filePath, primaryPath))
            {
                if (this.CurrentView == null)
                {
                    Logger.Log(LogLevel.Info, string.Format("Shutdown this Application coz it already exists."));
                    Application.Current.Shutdown();
                    return;
                }
                else
                {
                    return;
                }
            }

            // The pair is stored as this process's mutex name in the same "transform|database"
            // form CreateNewInstanceOrActivateExisted uses.
            string mutexName = string.Format("{0}|{1}", filePath, primaryPath);
            GeneralConfig.SetCurrentMutex(mutexName);
            this.OpenMsi(primaryPath, false);

            // CurrentView is still null when OpenMsi failed, in which case no transform is
            // applied.
            if (this.CurrentView != null)
            {
                this.ApplyTransform(this.CurrentView.Msi, filePath);
                this.CurrentView.ShowEmptyTables = true;
            }
        }

        /// <summary>
        /// Entry point of OpenFileCommand: gets a path from a dialog, from a transform and database
        /// pair, or from the parameter's text, then opens it.
        /// </summary>
        public void OpenFile(object installerFilePath)
        {
            string fileName = null;
            string msiPath = null;

            if (installerFilePath == null)
            {
                var openFileDialog = new OpenFileDialog { Filter = "All Supported Files (*.msi;*.mst;*.msm;*.cub;*.wsi)|*.msi;*.mst;*.msm;*.cub;*.wsi|Windows Installer Database (*.msi)|*.msi|Windows Installer Merge Module (*.msm)|*.msm|Windows Installer Transform (*.mst)|*.mst|Wise Studio Installer (*.wsi)|*.wsi|Validation Module (*.cub)|*.cub" };
                if (openFileDialog.ShowDialog() != true)
                {
                    return;
                }

                fileName = openFileDialog.FileName;
            }
            else
            {
                var split = installerFilePath as string[];
                // A two-element string array is read as [transform, database] and passed as a
                // pair.
                if (split != null && split.Count() == 2)
                {
                    fileName = split[0];
                    msiPath = split[1];
                }
                else
                {
                    fileName = installerFilePath.ToString();
                }
            }

            this.OpenFile(fileName, msiPath);
        }

        private void OpenOptions()
        {
            OptionsDialog optionsDialog = new OptionsDialog();
            optionsDialog.ShowDialog();
        }
       
        /// <summary>
        /// Opens the summary info editor modally; it is registered as a dependent window so closing
        /// the package closes it too.
        /// </summary>
        private void EditSummaryInfo()
        {
            var viewModel = this.CurrentView;

            var summaryInfoEditViewModel = new SummaryInfoEditViewModel(viewModel);
            var summaryInfoEditWindow = new EditSummaryInfoWindow();
            summaryInfoEditWindow.Owner = GeneralConfig.MainWindow;
            summaryInfoEditWindow.DataContext = summaryInfoEditViewModel;

            viewModel.DependentWindows.Add(summaryInfoEditWindow);
            summaryInfoEditWindow.ShowDialog();
        }

        /// <summary>
        /// Removes the applied transform after a Yes: with transform operations in the history it
        /// switches back to the operation before the current transform; without them it reloads the
        /// database from disk.
        /// </summary>
        private void RemoveTransform()
        {
            MessageBoxResult result = MessageBox.Show(
                        GeneralConfig.MainWindow,
                        Resources.ConfirmRemoveTransform,
                        Resources.MessageTitleDefault,
                        MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            var viewModel = this.CurrentView;
            var lastTransformOp = viewModel.Msi.UndoRedoHistory.GetTransfromOperations();

            if (lastTransformOp != null && lastTransformOp.Any())
            {
                TransformOperation lastOpByTransform = viewModel.Msi.CurrentTransformOpearion;
                // When the current transform has no earlier operation, nothing is switched, though
                // the flag below is still cleared.
                BaseUndoRedo previousOp = viewModel.Msi.UndoRedoHistory.GetPreviousOperation(lastOpByTransform);
                if (previousOp != null)
                {
                    var operationInfo = new OperationInfo(previousOp);
                    viewModel.SwitchOperation(operationInfo);
                }
            }
            else
            {
                // No transform operations are recorded, so the transform came in on opening;
                // reloading the database drops it, and the history is cleared.
                this.ReopenMsi();

                viewModel.FileName = Path.GetFileName(viewModel.FilePath);
                viewModel.ClearOperations();
            }

            viewModel.IsTransformApplied = false;
        }

        /// <summary>
        /// Reloads the database from disk and restores the selected table, results expander, tab
        /// and file name.
        /// </summary>
        private void ReopenMsi()
        {
            var viewModel = this.CurrentView;

            // Added for saving state of validation results expander
            bool isValidationResultsExpanded = viewModel.IsValidationResultsExpanded;
            int selectedTabIndex = viewModel.SelectedTabIndex;

            if (viewModel != null)
            {
                string tableName = viewModel.GetSelectedTableName();

                var msi = viewModel.Msi;
                // Reopen replaces the package's contents, so the cursor handler is subscribed
                // again and the view is refreshed.
                msi.Reopen();
                msi.ResetCursorEvent += msi_ResetCursorEvent;

                MsiViewModel.RefreshMsi(msi);

                this.CurrentView.SelectTableByName(tableName);
                this.CurrentView.IsValidationResultsExpanded = isValidationResultsExpanded;
                this.CurrentView.SelectedTabIndex = selectedTabIndex;
                this.CurrentView.FileName = Path.GetFileName(this.CurrentView.FilePath);
            }
        }

        /// <summary>
        /// Reloads the database and applies its first transform again, first offering to save
        /// changes made on top of that transform.
        /// </summary>
        private void ReopenMsiAndMst()
        {
            var viewModel = this.CurrentView;

            bool isValidationResultsExpanded = viewModel.IsValidationResultsExpanded;
            int selectedTabIndex = viewModel.SelectedTabIndex;

            if (!string.IsNullOrEmpty(viewModel.FirstAppliedTransfrom))
            {
                // When the shown file name differs from the first transform's name, the changes
                // have not been written to that transform, so the user may save them to the path
                // GetPahtToSave picks.
                if (Path.GetFileName(viewModel.FirstAppliedTransfrom) != viewModel.FileName)
                {
                    var resultSaveAs = this.SaveWithWarning(viewModel, MessageBoxButton.YesNo);
                    if (resultSaveAs == MessageBoxResult.Yes)
                    {
                        viewModel.SaveTransform(this.GetPahtToSave(viewModel));
                    }
                }
            }

            if (viewModel != null)
            {
                string tableName = viewModel.GetSelectedTableName();
                var msi = viewModel.Msi;
                msi.Reopen();
                // Removed before being added, so repeated reopens subscribe the handler once.
                msi.ResetCursorEvent -= msi_ResetCursorEvent;
                msi.ResetCursorEvent += msi_ResetCursorEvent;
                MsiViewModel.RefreshMsi(msi);
                this.CurrentView.IsValidationResultsExpanded = isValidationResultsExpanded;
                this.CurrentView.SelectedTabIndex = selectedTabIndex;
                this.CurrentView.SelectTableByName(tableName);

                string firstAppliedTransfrom = viewModel.FirstAppliedTransfrom;
                // The first transform is cleared before it is applied again, so applying it
                // records it afresh.
                viewModel.FirstAppliedTransfrom = string.Empty;
                viewModel.IsTransformApplied = false;
                this.CompleteReopenMst(viewModel, firstAppliedTransfrom);
                this.CurrentView.FileName = string.IsNullOrEmpty(this.CurrentView.FirstAppliedTransfrom) ? Path.GetFileName(this.CurrentView.FilePath) : Path.GetFileName(this.CurrentView.FirstAppliedTransfrom);
            }
        }

        /// <summary>
        /// Applies the remembered transform after a reopen, unless the path is empty, the file is
        /// gone or the package is read-only; IsReopening is set on the package first.
        /// </summary>
        private void CompleteReopenMst(MsiViewModel model, string transformPath)
        {
            if (!string.IsNullOrEmpty(transformPath) && File.Exists(transformPath) && !model.Msi.IsReadOnlyMode)
            {
                model.Msi.IsReopening = true;
                this.ApplyTransformInThread(new TransformOperation(model.Msi, transformPath));
            }
        }

        /// <summary>
        /// Filter order matters: FilterIndex 5 selects the appended transform entry after compare.
        /// When transforms are involved the transform entry is put first, and index 0 falls back to
        /// the first entry. Returns false when the dialog is cancelled.
        /// </summary>
        private bool SaveAsMsi()
        {
            // Shows a Save As dialog whose filters depend on comparison and transform state, then
            // writes a transform or a database according to the chosen extension.
            var viewModel = this.CurrentView;
            var filterIndex = 0;
            var filter = "Windows Installer Database (*.msi)|*.msi" +
                    "|Windows Installer Merge Module (*.msm)|*.msm" +
                    "|Wise Studio Installer (*.wsi)|*.wsi" +
                    "|Validation module (*.cub)|*.cub";

            if (viewModel.Msi.IsAlredyComparedMsi)
            {
                filter += "|Windows Installer Transform (*.mst)|*.mst";
                filterIndex = 5;
            }
            else if (!string.IsNullOrEmpty(viewModel.Msi.UndoRedoHistory.IsContainsTransformOperation()) || viewModel.IsTransformApplied)
            {
                filter = "Windows Installer Transform (*.mst)|*.mst" + '|' + filter;
            }

            var saveFileDialog = new SaveFileDialog
            {
                Filter = filter,
                FilterIndex = filterIndex
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                // A ".mst" name in any case saves a transform; on success its path is remembered
                // for later saves and the history is stored next to it.
                if (Path.GetExtension(saveFileDialog.FileName).Equals(".mst", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (viewModel.SaveTransform(saveFileDialog.FileName))
                    {
                        viewModel.PathToSaveTransform = saveFileDialog.FileName;
                        this.SaveOperationsLikeTransformAuto(viewModel, saveFileDialog.FileName);
                        viewModel.FileName = Path.GetFileName(saveFileDialog.FileName);
                    }
                }
                else
                {
                    viewModel.SaveMsi(saveFileDialog.FileName);

                    this.SaveOperationsAuto(viewModel);

                    viewModel.FileName = Path.GetFileName(saveFileDialog.FileName);
                }

                // The recent list is updated whenever the dialog was confirmed, even if the
                // transform write returned false.
                if (this.recentFiles != null)
                {
                    this.recentFiles.SaveRecentFile(saveFileDialog.FileName);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Saves the package in place: a compared package goes to Save As, transform work goes to a
        /// transform file, and otherwise the database is written, with a prompt for read-only
        /// files.
        /// </summary>
        public void SaveMsi(CancelEventArgs e = null, MsiViewModel choosedMsiViewModel = null)
        {
            MsiViewModel viewModel = choosedMsiViewModel;
            if (viewModel == null)
            {
                viewModel = this.CurrentView;
            }

            if (viewModel.Msi.IsAlredyComparedMsi)
            {
                this.SaveAsMsi();
            }
            else
            {
                var operations = viewModel.Msi.UndoRedoHistory.GetTransfromOperations();
                // True when the shown file name has a ".mst" extension, meaning the window
                // currently shows a transform.
                bool isCubFile = Path.GetExtension(viewModel.FileName).Equals(".mst", StringComparison.CurrentCultureIgnoreCase);
                // A locked transform cannot be overwritten, so the user is asked for a new
                // transform file.
                if (isCubFile && this.CurrentView.Msi.IsMstLocked)
                {
                    this.SaveTransform();
                    return;
                }

                // Transform path, in order: the first applied transform when no operations exist
                // or the only one is for that file; the remembered Save As path for two or more
                // operations; otherwise a file dialog. For example, three operations with no
                // remembered path ask the user.
                if (operations.Count > 0 || viewModel.IsTransformApplied)
                {
                    if (isCubFile)
                    {
                        string transfromPath = string.Empty;

                        // if msti opened and some changes done but no operation there!!
                        if (operations.Count == 0 && viewModel.IsTransformApplied)
                        {
                            transfromPath = viewModel.FirstAppliedTransfrom;
                        }
                        else if (operations.Count == 1 && operations[0].FileName.Equals(viewModel.FirstAppliedTransfrom))
                        {
                            transfromPath = viewModel.FirstAppliedTransfrom;
                        }
                        else if (operations.Count > 1 && !string.IsNullOrEmpty(viewModel.PathToSaveTransform))
                        {
                            transfromPath = viewModel.PathToSaveTransform;
                        }
                        else if (operations.Count > 1)
                        {
                            var saveFileDialog = new SaveFileDialog { Filter = "Mst Files (.mst)|*.mst" };
                            if (saveFileDialog.ShowDialog() == true)
                            {
                                viewModel.PathToSaveTransform = saveFileDialog.FileName;
                                transfromPath = viewModel.PathToSaveTransform;
                            }
                        }

                        // A dialog cancelled on that last choice leaves the path empty and nothing
                        // is saved.
                        if (string.IsNullOrEmpty(transfromPath))
                        {
                            return;
                        }

                        if (viewModel.SaveTransform(transfromPath))
                        {
                            this.SaveOperationsLikeTransformAuto(viewModel, transfromPath);
                            viewModel.FileName = Path.GetFileName(transfromPath);
                        }

                        return;
                    }
                }

                // Reached with a ".mst" name only when there are no transform operations and no
                // applied transform, because all other transform cases returned above.
                if (Path.GetExtension(viewModel.FileName).Equals(".mst", StringComparison.CurrentCultureIgnoreCase))
                {
                    string actualFirstTransformName = viewModel.FirstAppliedTransfrom ?? viewModel.PathToSaveTransform;

                    if (viewModel.SaveTransform(actualFirstTransformName))
                    {
                        this.SaveOperationsLikeTransformAuto(viewModel, actualFirstTransformName);
                    }
                }
                else
                {
                    // The database is written back to its own path unless the file is read-only
                    // and the user picks another one.
                    var fileInfo = new FileInfo(viewModel.FilePath);
                    string pathToSave = fileInfo.FullName;
                    
                    // This file is read-only
                    if (fileInfo.IsReadOnly)
                    {
                        var infoWindow = new InfoWindow();
                        infoWindow.Title = "MSI Editor";
                        infoWindow.Message = "Opened file is read only. Do you want to overwrite it anyway or save with different name?";
                        infoWindow.Buttons.Add("overwrite", "Overwrite");
                        infoWindow.Buttons.Add("saveas", "Save as");
                        infoWindow.Buttons.Add("cancel", "Cancel");

                        string infoWindowResult = infoWindow.ShowDialog();
                        switch (infoWindowResult)
                        {
                            case "saveas":
                                var saveFileDialogForReadOnly = new SaveFileDialog { Filter = "Msi Files (.msi)|*.msi" };
                                if (saveFileDialogForReadOnly.ShowDialog() == true)
                                {
                                    pathToSave = saveFileDialogForReadOnly.FileName;
                                }
                                else
                                {
                                    return;
                                }

                                break;
                            case "cancel":
                                // Cancel also cancels the window close when a caller passed
                                // closing event arguments.
                                if (e != null)
                                {
                                    e.Cancel = true;
                                }

                                return;
                            case "overwrite":
                            default:
                                break;
                        }
                    }

                    // History is saved only after the database write has returned.
                    viewModel.SaveMsi(pathToSave);

                    this.SaveOperationsAuto(viewModel);
                }
            }
        }
        
        /// <summary>
        /// Serializes the undo history after a database save, into the Operations folder and named
        /// by the history's identifier.
        /// </summary>
        private void SaveOperationsAuto(MsiViewModel msiViewModel)
        {
            // Only an explicit false skips saving; it reloads the history at index zero instead. A
            // null setting saves like true.
            if (GeneralConfig.IsAutoSaveHistory.HasValue)
            {
                if (GeneralConfig.IsAutoSaveHistory.Value == false)
                {
                    msiViewModel.Msi.UndoRedoHistory.ReloadZeroIndex();
                    return;
                }
            }

            // An empty history writes no file.
            if (msiViewModel.Msi.UndoRedoHistory.Count == 0)
            {
                return;
            }

            string operationPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "MSI Editor", "Operations");
            if (!Directory.Exists(operationPath))
            {
                Directory.CreateDirectory(operationPath);
            }

            string fileName = msiViewModel.Msi.UndoRedoHistory.GetUnicIdentifier();
            if (fileName.IndexOfAny(Path.GetInvalidPathChars()) < 0)
            {
                operationPath = Path.Combine(operationPath, msiViewModel.Msi.UndoRedoHistory.GetUnicIdentifier() + msiViewModel.Msi.OperationHistoryExtension);
            }
            
            try
            {
                msiViewModel.Msi.UndoRedoHistory.Serialize(operationPath);
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, ResxTranslationProvider.TranslateFromResource("MainWindowFailedToSave"));
            }
        }

        /// <summary>
        /// Serializes the undo history after a transform save, named by the history's identifier,
        /// the transform file name and the hash of its last-write time.
        /// </summary>
        private void SaveOperationsLikeTransformAuto(MsiViewModel msiViewModel, string transfromFileName)
        {
            // Checking if current settings are enough for saving transform                     
            if (GeneralConfig.IsAutoSaveHistory.HasValue)
            {
                if (GeneralConfig.IsAutoSaveHistory.Value == false)
                {
                    return;
                }
            }

            if (msiViewModel.Msi.UndoRedoHistory.Count == 0)
            {
                return;
            }

            string operationPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "MSI Editor", "Operations");
            if (!Directory.Exists(operationPath))
            {
                Directory.CreateDirectory(operationPath);
            }

            var fileInfo = new FileInfo(transfromFileName);
            // Example: identifier ID and transform patch.mst with a last-write hash of 12345 give
            // "IDpatch.mst12345" plus the history extension; rewriting the transform changes the
            // hash, so a new history file is written.
            string fileName = Path.GetFileName(transfromFileName) + fileInfo.LastWriteTimeUtc.GetHashCode().ToString();
            operationPath = Path.Combine(operationPath, msiViewModel.Msi.UndoRedoHistory.GetUnicIdentifier() + fileName + msiViewModel.Msi.OperationHistoryExtension);

            try
            {
                // If any transform already opened with this MSI
                if (!string.IsNullOrEmpty(msiViewModel.FirstAppliedTransfrom))
                {
                    // The flag is set on the history before it is serialized when a first
                    // transform exists.
                    msiViewModel.Msi.UndoRedoHistory.NeedApplyingTransform = true;
                }

                msiViewModel.Msi.UndoRedoHistory.Serialize(operationPath);
            }
            catch (Exception ex)
            {
                NotificationSupervisor.ShowCommonNotification(ResxTranslationProvider.TranslateFromResource("MessageTitleError"), ResxTranslationProvider.TranslateFromResource("MainWindowFailedToSave"), IconType.Error);
                Logger.Log(LogLevel.Error, ex, ResxTranslationProvider.TranslateFromResource("MainWindowFailedToSave"));
            }
        }

        /// <summary>
        /// Asks for a transform file in the database's folder and writes the current changes to it,
        /// warning first when summary info changed without an applied transform.
        /// </summary>
        private void SaveTransform()
        {
            string generalPath = Path.GetDirectoryName(this.CurrentView.FilePath);

            var saveFileDialog = new SaveFileDialog
            {
                Filter = "Msi Transforms (.mst)|*.mst",
                DefaultExt = ".mst",
                InitialDirectory = generalPath
            };

            var viewModel = this.CurrentView;
            if (saveFileDialog.ShowDialog() == true)
            {
                if (!string.IsNullOrEmpty(saveFileDialog.FileName))
                {
                    if(viewModel.Msi.IsSummaryChanged && !viewModel.IsTransformApplied)
                    {
                        NotificationSupervisor.ShowCommonNotification(ResxTranslationProvider.TranslateFromResource("SavingTransformNotification"), ResxTranslationProvider.TranslateFromResource("SavingTransformSummaryWarning"), IconType.Warning);
                    }

                    if (viewModel.SaveTransform(saveFileDialog.FileName))
                    {
                        this.SaveOperationsLikeTransformAuto(viewModel, saveFileDialog.FileName);
                        
                        // After a successful write the window shows the transform, and it becomes
                        // the first applied transform for later saves.
                        viewModel.FileName = Path.GetFileName(saveFileDialog.FileName);
                        viewModel.FirstAppliedTransfrom = saveFileDialog.FileName;
                    }
                }

                // The recent pair is stored whenever the dialog was confirmed, even if the write
                // returned false.
                if (this.recentFiles != null)
                {
                    this.recentFiles.SaveRecentFileMst(viewModel.Msi.OriginalMsiFileName, saveFileDialog.FileName);
                }
            }
        }
        
        /// <summary>
        /// Validates against a cube chosen by the user; the folder is remembered and the cube added
        /// to the recent list only when StartValidation returns true.
        /// </summary>
        private void CustomValidate()
        {
            try
            {
                var openFileDialog = new OpenFileDialog
                {
                    Filter = "Cub files|*.cub",
                    DefaultExt = ".cub",
                    InitialDirectory = GeneralConfig.LastCustomCubFolderPath
                };

                if (openFileDialog.ShowDialog() == true && !string.IsNullOrEmpty(openFileDialog.FileName))
                {
                    if (this.StartValidation(openFileDialog.FileName))
                    {
                        GeneralConfig.LastCustomCubFolderPath = Directory.GetParent(openFileDialog.FileName).FullName;
                        this.recentCubs.SaveRecentFile(openFileDialog.FileName);                        
                    }
                }
            }
            catch (Exception ex)
            {
                this.ValidationErrorManager(ex);
            }
        }

        /// <summary>
        /// Validates with a recent cube named by the menu item's Header; a cube that no longer
        /// exists is dropped from the list, one that starts is saved again.
        /// </summary>
        private void RecentValidate(object param)
        {
            MenuItem parentMenu = param as MenuItem;
            try
            {
                if (parentMenu == null)
                {
                    throw new Exception("Parent Menu item is null.");
                }

                if (this.recentCubs == null)
                {
                    this.recentCubs = new RecentFilesManager(GeneralConfig.RecentValidationsPath);
                }

                var recentFile = this.recentCubs.GetByMenuName((string)parentMenu.Header);
                if (recentFile != null)
                {
                    if (this.StartValidation(recentFile.FilePath))
                    {
                        this.recentCubs.SaveRecentFile(recentFile.FilePath);
                    }
                    else
                    {
                        this.recentCubs.RemoveRecentFile(recentFile.FilePath);
                    }
                }
            }
            catch (Exception ex)
            {
                this.ValidationErrorManager(ex);
            }
        }

        /// <summary>
        /// The cube path is the Validation folder beside the executable combined with the given
        /// name; errors are logged and reported, not thrown.
        /// </summary>
        private void Validate(string cubName, object param = null)
        {
            try
            {
                var selectedCub = Path.Combine(this.GetPathInAppFolder("Validation"), cubName);
                this.StartValidation(selectedCub);
            }
            catch (Exception ex)
            {
                this.ValidationErrorManager(ex);
            }
        }

        /// <summary>
        /// Returns false only when the cube file is missing; a validation already running only
        /// shows a notice and still returns true.
        /// </summary>
        private bool StartValidation(string selectedCub)
        {
            if (!File.Exists(selectedCub))
            {
                NotificationSupervisor.ShowCommonNotification(ResxTranslationProvider.TranslateFromResource("ValidationMessageTitle"), ResxTranslationProvider.TranslateFromResource("ValidationMessageCubMissing"), IconType.Warning);
                return false;
            }

            if (this.CurrentView != null && this.CurrentView.Msi.IsValidating)
            {
                NotificationSupervisor.ShowCommonNotification(ResxTranslationProvider.TranslateFromResource("ValidationMessageTitle"), ResxTranslationProvider.TranslateFromResource("ValidationMessage"), IconType.Notification);
                return true;
            }

            // CurrentView is used without a check; the callers' predicates or checks have already
            // made sure a package is open.
            this.CurrentView.IsValidationResultsExpanded = true;
            this.CurrentView.Validate(selectedCub);
            return true;
        }

        /// <summary>
        /// Common failure path for all validation entry points: log the exception and show a
        /// generic error notification.
        /// </summary>
        private void ValidationErrorManager(Exception ex)
        {
            Logger.Log(LogLevel.Error, ex, "Custom validation was unsuccesseful");
            NotificationSupervisor.ShowCommonNotification(ResxTranslationProvider.TranslateFromResource("ValidationMessageTitle"), ResxTranslationProvider.TranslateFromResource("ValidationCriticalError"), IconType.Error);
        }

        private string GetPathInAppFolder(string innerPath)
        {
            string folderPath = AppDomain.CurrentDomain.GetAssemblies()
                .Where(assembly => assembly.CodeBase.EndsWith(".exe"))
                .Select(assembly => Path.GetDirectoryName(assembly.CodeBase.Replace(@"file:///", string.Empty)))
                .FirstOrDefault();

            if (folderPath == null)
            {
                return innerPath;
            }

            return Path.Combine(folderPath, innerPath);
        }

        /// <summary>
        /// Loads the plugin whose Name equals the menu item's Header into the open package,
        /// expanding the results area first.
        /// </summary>
        private void RunPlugin(object param)
        {
            MenuItem curMenuItem = param as MenuItem;
            if (curMenuItem == null)
            {
                throw new Exception("Parent Menu item is null.");
            }

            if (this.Plugins != null && this.Plugins.Any())
            {
                var plugin = this.Plugins.First(x => x.Name == (string)curMenuItem.Header);
                if (plugin != null)
                {
                    this.CurrentView.IsValidationResultsExpanded = true;
                    this.CurrentView.LoadPlugin(plugin);
                }
            }
        }

        /// <summary>
        /// Handles files dropped on the window; packages take priority, then transforms, then a
        /// cube for validation.
        /// </summary>
        private void DropFile(object param)
        {
            var e = param as DragEventArgs;
            if (e != null)
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    var paths = e.Data.GetData(DataFormats.FileDrop, true) as string[];

                    var validMsiFilePaths = this.MSIFileFilter(paths);
                    if (validMsiFilePaths != null)
                    {
                        // Each package is passed to OpenFile in turn, which decides for each file
                        // whether this window or another instance opens it.
                        foreach (var path in validMsiFilePaths)
                        {
                            this.OpenFile(path as string);
                        }

                        return;
                    }

                    var validMSTFilePaths = this.MSTFileFilter(paths);
                    // With a package open, every dropped transform goes through
                    // CheckIfMsiChangedAndApplyTransform, one after another.
                    if (validMSTFilePaths != null && this.CurrentView != null)
                    {
                        foreach (var path in validMSTFilePaths)
                        {
                            this.CheckIfMsiChangedAndApplyTransform(path as string);
                        }

                        return;
                    }
                    else if (validMSTFilePaths != null && this.CurrentView == null)
                    {
                        foreach (var path in validMSTFilePaths)
                        {
                            // Without a package, the user picks the database for the first dropped
                            // transform; cancelling ends the drop.
                            var openFileDialog = new OpenFileDialog
                            {
                                Filter = "Windows Installer Database (*.msi)|*.msi",
                                InitialDirectory = Path.GetDirectoryName(path.ToString())
                            };

                            if (openFileDialog.ShowDialog() != true)
                            {
                                return;
                            }

                            this.OpenMsi(openFileDialog.FileName, false);
                            break;
                        }

                        // Only the first dropped transform is applied to the newly opened
                        // database; the loop always breaks after one pass.
                        foreach (var path in validMSTFilePaths)
                        {
                            if (this.CurrentView != null)
                            {
                                this.ApplyTransform(this.CurrentView.Msi, path as string);
                            }

                            break;
                        }
                    }

                    // A cube is used only when no package or transform branch returned above, and
                    // only with a package open.
                    var validCubFilePath = this.CubFileFilter(paths);
                    if (validCubFilePath != null && this.CurrentView != null)
                    {
                        this.Validate(validCubFilePath);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the dropped paths with package extensions, matched case-insensitively, or null
        /// rather than an empty list, which DropFile tests for.
        /// </summary>
        private IEnumerable MSIFileFilter(IEnumerable<string> droppedFilePaths)
        {
            if (droppedFilePaths != null)
            {
                var validFiles = droppedFilePaths.Where(x =>
                {
                    var extension = Path.GetExtension(x);
                    string[] validExtentions = { ".msi", ".msm", ".cub", ".wsi" };
                    return extension != null && validExtentions.Any(el => el.Equals(extension, StringComparison.CurrentCultureIgnoreCase));
                }).ToList();

                if (validFiles.Count == 0)
                {
                    return null;
                }

                return validFiles;
            }

            return null;
        }

        /// <summary>
        /// Same rule for transforms: ".mst" paths in any case, or null when there are none.
        /// </summary>
        private IEnumerable MSTFileFilter(IEnumerable<string> droppedFilePaths)
        {
            if (droppedFilePaths != null)
            {
                var validFiles = droppedFilePaths.Where(x =>
                {
                    var extension = Path.GetExtension(x);
                    return extension != null && extension.Equals(".mst", StringComparison.CurrentCultureIgnoreCase);
                }).ToList();

                if (validFiles.Count == 0)
                {
                    return null;
                }

                return validFiles;
            }

            return null;
        }

        /// <summary>
        /// Returns the first dropped ".cub" path, or null when none was dropped or no package is
        /// open.
        /// </summary>
        private string CubFileFilter(IEnumerable<string> droppedFilePaths)
        {
            if (this.CurrentView == null)
            {
                return null;
            }

            if (droppedFilePaths != null)
            {
                var validFiles = droppedFilePaths.Where(x =>
                {
                    var extension = Path.GetExtension(x);
                    return extension != null && extension.Equals(".cub", StringComparison.CurrentCultureIgnoreCase);
                }).ToList();

                if (validFiles.Count > 0)
                {
                    return validFiles.First();
                }
            }

            return null;
        }

        /// <summary>
        /// Opens an entry from the recent list: the database with its transform when both exist,
        /// the database alone when the transform is missing or was never set, otherwise it removes
        /// the entry and warns.
        /// </summary>
        private void OpenRecentFile(object sender)
        {
            var senderMenuItem = sender as MenuItem;
            if (senderMenuItem == null)
            {
                return;
            }

            var rf = senderMenuItem.Header as RecentFile;
            if (rf == null)
            {
                return;
            }

            if (rf.FilePath == null)
            {
                return;
            }

            // File.Exists returns false for a null path, so entries without a transform fall
            // through to the database-only case.
            if (File.Exists(rf.FilePath) && File.Exists(rf.FileTransform))
            {
                this.OpenFile(rf.FileTransform, rf.FilePath);
                return;
            }

            if (File.Exists(rf.FilePath) && !File.Exists(rf.FileTransform))
            {
                this.OpenFile(rf.FilePath);
                return;
            }

            if (!File.Exists(rf.FilePath))
            {
                if (this.recentFiles != null)
                {
                    this.recentFiles.RemoveRecentFile(rf.FilePath);
                }

                NotificationSupervisor.ShowCommonNotification("File not found", "File " + rf.FilePath + " not found", IconType.Warning);
            }
        }

        /// <summary>
        /// Undo and Redo run through Helper.AsyncBusyAction and are skipped while IsBusy is set,
        /// matching CanUndo and CanRedo.
        /// </summary>
        public void Undo()
        {
            if (this.CurrentView != null && !this.IsBusy)
            {
                Helper.AsyncBusyAction(() => this.CurrentView.Msi.UndoRedoHistory.Undo());
            }
        }

        public void Redo()
        {
            if (this.CurrentView != null && !this.IsBusy)
            {
                Helper.AsyncBusyAction(() => this.CurrentView.Msi.UndoRedoHistory.Redo());
            }
        }

        /// <summary>
        /// Writes the current undo history to a user-chosen .mopr file; failures are not caught
        /// here.
        /// </summary>
        private void SaveOperationsHistory(object obj)
        {
            SaveFileDialog dlg = new SaveFileDialog() { Filter = "MOPR file |*.mopr" };

            if (dlg.ShowDialog() != true)
            {
                return;
            }

            if (string.IsNullOrEmpty(dlg.FileName))
            {
                return;
            }

            var viewModel = this.currentView;
            
            if (viewModel != null)
            {
                viewModel.Msi.UndoRedoHistory.Serialize(dlg.FileName);
            }
        }

        /// <summary>
        /// Loads a .mopr history chosen by the user and marks its changes on the tables rather than
        /// replaying them.
        /// </summary>
        private void OpenOperationsHistory(object obj)
        {
            var dlg = new OpenFileDialog() { Filter = "MOPR file |*.mopr" };

            if (dlg.ShowDialog() != true)
            {
                return;
            }

            if (string.IsNullOrEmpty(dlg.FileName))
            {
                return;
            }

            this.OpenHistory(dlg.FileName, true);
        }
        
        /// <summary>
        /// Reloads the history list before showing the history window, and only unhides it when it
        /// is collapsed.
        /// </summary>
        private void ShowHistory(object obj)
        {
            MsiViewModel viewModel = this.CurrentView;
            if (viewModel == null)
            {
                return;
            }

            if (this.window == null)
            {
                return;
            }

            viewModel.Msi.UndoRedoHistory.Reload();

            if (this.window.Visibility == Visibility.Collapsed)
            {
                this.window.Visibility = Visibility.Visible;
                this.operationHistoryViewModel.IsWindowShowing = true;
            }
        }

        /// <summary>
        /// Replaces the package's undo history with one read from a file and applies it either by
        /// marking the changed rows or by replaying it into the tables.
        /// </summary>
        private void OpenHistory(string path, bool IsOnlyMark, string pathF = null)
        {
            var viewModel = this.CurrentView;
            if (viewModel == null)
            {
                return;
            }

            // Checking if current settings are enough for saving transform      
            if (GeneralConfig.IsAutoSaveHistory.HasValue)
            {
                if (GeneralConfig.IsAutoSaveHistory.Value == false)
                {
                    return;
                }
            }
            
            // Deserialization of Operation History
            UndoRedoHistory history = viewModel.Msi.UndoRedoHistory.DeSerialize(path);
            // Removed before being added, so a package that OpenMsi already subscribed is not
            // subscribed twice.
            viewModel.Msi.NeedReopenMsi -= this.MsiNeedReopenMsi;
            viewModel.Msi.NeedReopenMsi += this.MsiNeedReopenMsi;
            viewModel.Msi.NeedReopenMsiMst -= this.MsiMstNeedReopen;
            viewModel.Msi.NeedReopenMsiMst += this.MsiMstNeedReopen;

            if (history != null)
            {
                // The new history gets a fresh history window view model and new package events,
                // and transform requests from it go straight to ApplyTransformInThread.
                viewModel.Msi.UndoRedoHistory = history;
                this.operationHistoryViewModel = new OperationHistoryViewModel(history, this.window);
                viewModel.UpdateEvents();
                viewModel.Msi.UndoRedoHistory.Reload();

                viewModel.Msi.ApplyTransformInThreadClearSubscribers();
                viewModel.Msi.ApplyTransformInTheadEvent += this.ApplyTransformInThread;
                if (IsOnlyMark)
                {
                    viewModel.Msi.UndoRedoHistory.ReloadHistoryAsMarked(viewModel.Msi.Tables);
                }
                else
                {
                    viewModel.Msi.UndoRedoHistory.ReloadHistory(viewModel.Msi.Tables);
                }

                // Modified-table tracking and the changed flag are cleared after loading, so the
                // loaded history does not count as unsaved work.
                viewModel.Msi.ClearModifiedTables();
                viewModel.SetIsMsiChanged(false);

                // Only the selected table is redrawn; with no selected table nothing is refreshed.
                MsiTable table = !string.IsNullOrEmpty(viewModel.Msi.SelectedTable) ? viewModel.Msi.Tables[viewModel.Msi.SelectedTable] : null;
                if (table != null)
                {
                    table.UpdateLayout();
                }
            }
        }

        /// <summary>
        /// Shows the Find window or unhides it, after cancelling any edit in progress on the
        /// selected table.
        /// </summary>
        private void Find()
        {
            MsiViewModel viewModel = this.CurrentView;
            if (viewModel == null)
            {
                return;
            }

            viewModel.Msi.Tables[viewModel.Msi.SelectedTable].CancelEdit();

            if (!this.findWindow.ShowActivated)
            {
                this.findWindow.Show();
            }
            else if (this.findWindow.Visibility == Visibility.Collapsed)
            {
                // A hidden window is shown again only when it has a FindViewModel, which is marked
                // as showing before it becomes visible.
                FindViewModel findViewModel = this.findWindow.DataContext as FindViewModel;
                if (findViewModel == null)
                {
                    return;
                }

                findViewModel.IsWindowShowing = true;
                this.findWindow.Owner = GeneralConfig.MainWindow;
                this.findWindow.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Searches forward; on a hit while another tab is shown it switches to the tables tab, so
        /// the found cell is visible.
        /// </summary>
        private void FindNext()
        {
            var viewModel = this.CurrentView;
            if (viewModel != null)
            {
                if (!this.findWindow.ShowActivated)
                {
                    return;
                }

                FindViewModel findViewModel = this.findWindow.DataContext as FindViewModel;
                if (findViewModel != null && findViewModel.Find() && this.SelectedTabType != EditorTabType.TablesTab)
                {
                    this.SelectedTabType = EditorTabType.TablesTab;
                }
            }
        }

        /// <summary>
        /// Searches backward; unlike FindNext it does not switch tabs.
        /// </summary>
        private void FindPreviouse()
        {
            MsiViewModel viewModel = this.CurrentView;
            if (viewModel != null)
            {
                if (!this.findWindow.ShowActivated)
                {
                    return;
                }

                FindViewModel findViewModel = this.findWindow.DataContext as FindViewModel;
                if (findViewModel != null)
                {
                    findViewModel.FindPreviouse();
                }
            }
        }
        
        /// <summary>
        /// Shows the scripting window, or unhides it and sets its owner once it has loaded.
        /// </summary>
        private void ActiveScriptingForm()
        {
            var viewModel = this.CurrentView;
            if (viewModel == null)
            {
                return;
            }

            if (!this.activeScriptingWindow.ShowActivated)
            {
                this.activeScriptingWindow.Show();
            }
            else if (this.activeScriptingWindow.Visibility == Visibility.Collapsed)
            {
                ActiveScriptingViewModel models = this.activeScriptingWindow.DataContext as ActiveScriptingViewModel;
                if (models != null)
                {
                    this.activeScriptingWindow.Visibility = Visibility.Visible;
                    if (this.activeScriptingWindow.IsLoaded)
                    {
                        this.activeScriptingWindow.Owner = GeneralConfig.MainWindow;
                    }
                } 
            }
        }

        /// <summary>
        /// Adds a folder's contents: the user picks the folder first, then the add-files window
        /// opens with the subfolder command set to run when it shows.
        /// </summary>
        private void AddFolder(object param)
        {
            var selectedDirectory = this.CurrentView.SelectedDirectoryInTree;

            var viewModel = new AddFilesViewModel(this.CurrentView.Msi);
            viewModel.ExecutedCommandOnShowForm = viewModel.AddSubfolderCommand;

            var folderBrowser = new System.Windows.Forms.FolderBrowserDialog()
            {
                Description = ResxTranslationProvider.TranslateFromResource("AddFilesWindowSelectFolderHeader"),
                ShowNewFolderButton = false
            };

            var dialogResult = folderBrowser.ShowDialog();
            if (dialogResult != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            viewModel.OpenSubDirectory = folderBrowser.SelectedPath;

            // The directory selected in the tree is the target only while the files tab is shown;
            // otherwise the view model keeps its own default.
            if (selectedDirectory != null && this.SelectedTabType == EditorTabType.FilesTab)
            {
                viewModel.Directory = selectedDirectory.DirectoryId;
            }
            
            var addFilesWindow = new AddFilesWindow
                                     {
                                         Owner = GeneralConfig.MainWindow,
                                         DataContext = viewModel
                                     };

            this.CurrentView.DependentWindows.Add(addFilesWindow);
            addFilesWindow.ShowDialog();
        }

        /// <summary>
        /// Adds files: on the files tab with a selected directory the user picks files first and
        /// the window opens with them; elsewhere the window opens without a preselection.
        /// </summary>
        private void AddFiles(object param)
        {
            var selectedDirectory = this.CurrentView.SelectedDirectoryInTree;
            MsiViewModel viewModel = this.CurrentView;
            var addFilesViewModel = new AddFilesViewModel(viewModel.Msi);
            if (selectedDirectory != null && this.SelectedTabType == EditorTabType.FilesTab)
            {
                addFilesViewModel.Directory = selectedDirectory.DirectoryId;
                addFilesViewModel.ExecutedCommandOnShowForm = addFilesViewModel.SelectFilesCommand;

                var fileBrowser = new OpenFileDialog()
                                      {
                                          Title = ResxTranslationProvider.TranslateFromResource("AddFilesWindowSelectFilesHeader"),
                                          Multiselect = true,
                                          Filter = @"All files (*.*)|*.*",
                                          FilterIndex = 2,
                                          DereferenceLinks = false,
                                          RestoreDirectory = true
                                      };

                if (fileBrowser.ShowDialog() != true)
                {
                    return;
                }

                addFilesViewModel.OpenFileNames = fileBrowser.FileNames;
            }

            var addFilesWindow = new AddFilesWindow
            {
                Owner = GeneralConfig.MainWindow,
                DataContext = addFilesViewModel
            };

            viewModel.DependentWindows.Add(addFilesWindow);
            addFilesWindow.ShowDialog();
        }

        /// <summary>
        /// Brings forward an open About window found by its translated title, or opens a new
        /// modeless one.
        /// </summary>
        private void AboutWindow()
        {
            string winTitle = ResxTranslationProvider.TranslateFromResource("AboutView.Title");
            var activeWindow =
                Application.Current.Windows.Cast<Window>().FirstOrDefault(x => x.Title == winTitle);
            if (activeWindow != null)
            {
                activeWindow.Activate();
                return;
            }

            var wnd = new AboutView
                          {
                              Owner = GeneralConfig.MainWindow,
                              Title = winTitle
                          };
            wnd.Show();
        }

        private void ProductPage()
        {
            this.OpenLinkInBrowser(GeneralConfig.ProductPage);
        }

        private void NewVersionDownload()
        {
            this.OpenLinkInBrowser(GeneralConfig.DownloadProductUrl);
        }

        private void BuyNowPage()
        {
            this.OpenLinkInBrowser(GeneralConfig.BuyNowLink);
        }

        private void ApsPage()
        {
            this.OpenLinkInBrowser(GeneralConfig.ApsPage);
        }

        /// <summary>
        /// Process.Start hands the link to the shell; failures, such as a missing handler, are
        /// logged and shown as a notification instead of being thrown.
        /// </summary>
        private void OpenLinkInBrowser(string link)
        {
            try
            {
                Process.Start(link);
            }
            catch(Exception ex)
            {
                Logger.Log(LogLevel.Warning, ex, "Looks like there is problems with processing hyper links.");
                NotificationSupervisor.ShowCommonNotification(ResxTranslationProvider.TranslateFromResource("MessageTitleDefault"), ResxTranslationProvider.TranslateFromResource("OpenLinkInBrowserWarning"), IconType.Notification);
            }
        }

        /// <summary>
        /// Opens a mail client through the mailto shell association and handles failure in the same
        /// way as links.
        /// </summary>
        private void EmailToSupport()
        {
            try
            {
                System.Diagnostics.Process.Start("mailto:" + GeneralConfig.SupportEmailAddress);
            }
            catch(Exception ex)
            {
                Logger.Log(LogLevel.Warning, ex, "Looks like there is no applications associated with 'mailto:' shell command");
                NotificationSupervisor.ShowCommonNotification(ResxTranslationProvider.TranslateFromResource("MessageTitleDefault"), ResxTranslationProvider.TranslateFromResource("ComparingMsiMissingAssocsWarning"), IconType.Notification);
            }
        }

        /// <summary>
        /// Without a lookup helper the commands are enabled whenever a package is open; with one
        /// they need loaded lookups, a writable package and a non-empty directory tree.
        /// </summary>
        private bool CanUseAddFiles()
        {
            bool flag = this.CurrentView != null;
            if (flag && this.CurrentView.Msi.LookupHelper != null)
            {
                return this.CurrentView.Msi.LookupHelper.IsLoaded &&
                       this.CurrentView.Msi.IsReadOnlyMode == false && this.CurrentView.DirectoryTree != null &&
                       this.CurrentView.DirectoryTree.Count > 0;
            }

            return flag;
        }

        /// <summary>
        /// Makes sure the scripting and history windows exist and are owned by the main window.
        /// </summary>
        internal void SetSettings()
        {
            if (this.activeScriptingWindow == null)
            {
                this.activeScriptingWindow = new ActiveScriptingWindow();
            }

            this.activeScriptingWindow.Owner = GeneralConfig.MainWindow;

            if (this.window == null)
            {
                this.window = new OperationsHistory();
            }

            this.window.Owner = GeneralConfig.MainWindow; 
        }

        /// <summary>
        /// Import needs a writable package and, when a lookup helper exists, loaded lookups.
        /// </summary>
        private bool CanImportRegFile()
        {
            var viewModel = this.CurrentView;
            if (viewModel == null)
            {
                return false;
            }

            if (viewModel.Msi.IsReadOnlyMode)
            {
                return false;
            }

            return this.CurrentView.Msi.LookupHelper != null ? this.CurrentView.Msi.LookupHelper.IsLoaded : true;
        }

        /// <summary>
        /// Imports registry files: it reuses an import window already open for this package,
        /// otherwise it asks for .reg files, shows the import modally and then selects the registry
        /// tree node that was selected before.
        /// </summary>
        private void ImportRegFile()
        {
            // The title includes the package file name, so each package has its own import window
            // to find.
            string winTitle = ResxTranslationProvider.TranslateFromResource("WindowImportRegFile") + " " + Path.GetFileName(this.CurrentView.Msi.OriginalMsiFileName);
            var activeWindow =
                Application.Current.Windows.Cast<Window>().FirstOrDefault(x => x.Title == winTitle);
            if (activeWindow != null)
            {
                activeWindow.Activate();
                return;
            }

            try
            {
                var treePath = string.Empty;

                var viewModel = new ImportRegFileViewModel(this.CurrentView.Msi);
                viewModel.ExecutedCommandOnShowForm = viewModel.SelectRegFileCommand;

                var fileBrowser = new OpenFileDialog()
                {
                    Filter = "Registry file (.reg)|*.reg",
                    Multiselect = true
                };

                if (fileBrowser.ShowDialog() != true)
                {
                    return;
                }

                viewModel.FileNamesForParsing = fileBrowser.FileNames;

                if (this.SelectedTabType == EditorTabType.RegistryTab)
                {
                    // The tree path is remembered only while the registry tab is shown, because
                    // the import may rebuild the tree.
                    treePath = this.CurrentView.SelectedRegistryInTree != null ? this.CurrentView.SelectedRegistryInTree.FullPathInTree : string.Empty;
                }

                var importRegFileWindow = new ImportRegFileWindow()
                {
                    Owner = GeneralConfig.MainWindow,
                    DataContext = viewModel,
                    Title = winTitle
                };

                viewModel.Window = importRegFileWindow;

                this.CurrentView.DependentWindows.Add(importRegFileWindow);
                importRegFileWindow.ShowDialog();

                if (!string.IsNullOrEmpty(treePath))
                {
                    TreeItemBase itemToSelect = TreeItemBase.FindTreeItem(this.CurrentView.RegistryTree, treePath);
                    if (itemToSelect != null)
                    {
                        TreeItemBase.SelectItemInTree(this.CurrentView.RegistryTree, itemToSelect);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, "");
            }
        }

        /// <summary>
        /// Clearing needs results present and no validation running.
        /// </summary>
        private bool CanClearValidation()
        {
            if (this.CurrentView != null && this.CurrentView.Msi != null
                && this.CurrentView.Msi.IceValidationResults.Count > 0 && this.CurrentView.Msi.IsValidating == false)
            {
                return true;
            }

            return false;
        }

        private void ClearValidation()
        {
            MsiViewModel viewModel = this.CurrentView;
            if (viewModel != null)
            {
                viewModel.ClearValiadtion(new object());
            }
        }

        private bool CanRunPlugin()
        {
            if (this.CurrentView != null && this.CurrentView.Msi != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Raised by the package when loading ends; clears the loading flag and wait cursor and
        /// hides the please-wait window.
        /// </summary>
        private void msi_ResetCursorEvent()
        {
            this.IsLoading = false;
            NotificationSupervisor.HidePleaseWaitModalWindow();
        }

        #region CompareTwoMSI

        /// <summary>
        /// Compares the open package with another database chosen by the user.
        /// </summary>
        private void CompareTwoMSI()
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "Windows installer files |*.msi;"
            };

            if (openFileDialog.ShowDialog() != true)
            {
                return;
            }

            this.CompareCurrentMSIWith(openFileDialog.FileName);
        }

        /// <summary>
        /// Loads another database and compares the open package with it; comparison results arrive
        /// later through Msi_ComparingFinished.
        /// </summary>
        private void CompareCurrentMSIWith(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }

            MsiViewModel viewModel = this.CurrentView;
            if (viewModel == null)
            {
                return;
            }

            // Earlier comparison handlers are cleared first, so each comparison reports to one
            // handler.
            viewModel.Msi.ClearComparingEventInvokes();
            viewModel.Msi.ComparingFinished += this.Msi_ComparingFinished;

            if (viewModel.Msi.IsChanged)
            {
                MessageBoxResult result = this.SaveWithWarning(viewModel, MessageBoxButton.YesNoCancel);
                if (result == MessageBoxResult.Yes)
                {
                    this.SaveMsi(null, viewModel);
                }
                else if (result == MessageBoxResult.No)
                {
                    // No walks the view back to its first operation and then clears the operation
                    // list, so the comparison starts from the unedited package.
                    this.currentView.JumpToSelected(this.currentView.Operations[0]);
                    this.CurrentView.ClearOperations();
                }
                else
                {
                    return;
                }
            }

            // A package already compared is marked unchanged and reloaded before being compared
            // again.
            if (viewModel.Msi.IsAlredyComparedMsi)
            {
                viewModel.SetIsMsiChanged(false);
                viewModel.Msi.NeedReloadMsi();
            }

            try
            {
                this.IsLoading = true;
                // The compared database gets its own new history, which replaces the field, and
                // LoadAll receives the open package.
                this.undoRedoHistory = new UndoRedoHistory();
                var comparingMsi = new Msi(this.undoRedoHistory, GeneralConfig.LookupConfiguration);
                comparingMsi.IsLoading = true;
                
                comparingMsi.LoadAll(path, viewModel.Msi);
                viewModel.Msi.Compare(comparingMsi);
                NotificationSupervisor.ShowPleaseWaitModalWindow(false);
            }
            catch
            {
                this.IsLoading = false;
                MessageBox.Show(GeneralConfig.MainWindow, Properties.Resources.FileOpenFailed, Resources.MessageTitleError, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Marks the package changed only when differences were found, and flags it as compared, so
        /// later saves go through SaveAsMsi, which then offers the transform filter.
        /// </summary>
        private void Msi_ComparingFinished(bool obj)
        {
            if (this.CurrentView != null)
            {
                MsiViewModel viewModel = this.CurrentView;
                viewModel.SetIsMsiChanged(!viewModel.Msi.IsEmptyComparation);
                viewModel.Msi.IsAlredyComparedMsi = true;
                if (!viewModel.Msi.IsEmptyComparation)
                {
                    this.CurrentView.ClearOperations();
                }
            }
        }
        #endregion CompareTwoMSI
    }
}
