/*
 * Drives the scriptlet library window: it lists scriptlets loaded by a ScriptsHandler, adds, edits
 * and deletes them through ActiveScriptingEditViewModel dialogs, and runs them against the MSI of
 * the main window's current view. The handler is created lazily on the first read of Scripts or in
 * StartScript, and the selected scriptlet lives in it, so SelectedScript reads and writes go
 * through the handler. After each change, RefreshHandle reloads the library and tries to restore
 * the selected index. Running needs a license check and shows a wait window, which the MSI's
 * ActiveScriptingDone event hides.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Tordadex.MsiEditor.ActiveScripting;
using Tordadex.MsiEditor.Wpf.Commands;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Wpf.Licensing;
using Wpf = Tordadex.MsiEditor.Wpf;
using Tordadex.MsiEditor.Wpf.Notifications;
using WinForms = System.Windows.Forms;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    public class ActiveScriptingViewModel : ViewModelBase
    {
        private Command addScriptlet;
        /// <summary>
        /// Main window view model; its CurrentView supplies the MSI that scripts run against.
        /// </summary>
        private MainWindowViewModel baseContext;
        private Command deleteScriptlet;
        private Command editScriptlet;
        private Command executeScriptlet;
        /// <summary>
        /// Created lazily by CreateHandle and dropped by ReleaseHandle; it holds the loaded scripts
        /// and the selection.
        /// </summary>
        private ScriptsHandler handler;
        private Command refreshScriptlet;
        /// <summary>
        /// Set as Owner of the edit dialogs, so they open over this window.
        /// </summary>
        private Window activeScriptingWindow;

        public ActiveScriptingViewModel(MainWindowViewModel basecon, Window activeScriptingWindow)
        {
            this.baseContext = basecon;
            this.activeScriptingWindow = activeScriptingWindow;
        }

        public Command AddScriptlet
        {
            get
            {
                if (this.addScriptlet == null)
                {
                    this.addScriptlet = new Command(param => this.AddScript(), null);
                }
                return this.addScriptlet;
            }
        }

        public Command DeleteScriptlet
        {
            get
            {
                if (this.deleteScriptlet == null)
                {
                    // Delete and edit both need a selected scriptlet; see CanOperatecript.
                    this.deleteScriptlet = new Command(param => this.DeleteScript(), canExecute => this.CanOperatecript());
                }
                return this.deleteScriptlet;
            }
        }

        public Command EditScriptlet
        {
            get
            {
                if (this.editScriptlet == null)
                {
                    this.editScriptlet = new Command(param => this.EditScript(), canExecute => this.CanOperatecript());
                }
                return this.editScriptlet;
            }
        }

        public Command ExecuteScriptlet
        {
            get
            {
                if (this.executeScriptlet == null)
                {
                    // Running also needs an open view in the main window; see CanExecuteScript.
                    this.executeScriptlet = new Command(param => this.ExecScript(), canExecute => this.CanExecuteScript());
                }
                return this.executeScriptlet;
            }
        }

        public bool IsWindowShowing { get; set; }

        public ObservableCollection<ScriptMessage> Messages
        {
            // A static collection on ScriptsHandler, shared by every handler instance; it is
            // cleared before each run and on each refresh.
            get { return ScriptsHandler.Messages; }
        }

        public ObservableCollection<ScriptInfo> Scripts
        {
            get
            {
                // The first read builds the handler, so binding Scripts is what first loads the
                // library.
                if (this.handler == null)
                {
                    this.CreateHandle();
                }

                return this.handler.Scripts;
            }
        }

        public ScriptInfo SelectedScript
        {
            get
            {
                // Returns null before the handler exists instead of creating it.
                if (this.handler != null && this.handler.SelectedScript != null)
                {
                    return this.handler.SelectedScript;
                }

                return null;
            }

            set
            {
                this.handler.SelectedScript = value;
            }
        }

        public ObservableCollection<ScriptProperty> SelectedScriptProperties
        {
            get
            {
                if (this.SelectedScript == null)
                    return null;

                return this.SelectedScript.Properties;
            }
            set
            {
                this.SelectedScript.Properties = value;
            }
        }
        /// <summary>
        /// Bound to the list's selection; RefreshHandle uses it to restore the selection after a
        /// reload.
        /// </summary>
        int selectedScriptIndex;
        public int SelectedScriptIndex
        {
            get
            {
                return selectedScriptIndex;
            }
            set
            {
                // Notifies only when the value actually changes.
                if (value != selectedScriptIndex)
                {
                    selectedScriptIndex = value;
                    this.OnPropertyChanged("SelectedScriptIndex");
                }
            }
        }

        private Msi Msi
        {
            get
            {
                // Null when there is no main context or no open document view.
                if (this.baseContext == null || this.baseContext.CurrentView == null)
                {
                    return null;
                }

                return this.baseContext.CurrentView.Msi;
            }
        }

        public void CreateHandle()
        {
            // Each configured path is used as given if it exists; otherwise the result of
            // GetPathInAppFolder is used without a further existence check.
            string scriptLocation = GeneralConfig.ActiveScriptingScriptletsPath;
            if (!Directory.Exists(scriptLocation))
            {
                scriptLocation = GeneralConfig.GetPathInAppFolder(GeneralConfig.ActiveScriptingScriptletsPath);
            }

            string xsdLocation = GeneralConfig.ActivescriptingScriptxmlvalidationXsd;
            if (!File.Exists(xsdLocation))
            {
                xsdLocation = GeneralConfig.GetPathInAppFolder(GeneralConfig.ActivescriptingScriptxmlvalidationXsd);
            }

            // Replaces any previous handler, so its loaded list and selection are discarded.
            this.handler = new ScriptsHandler(scriptLocation, xsdLocation);
        }

        public void DeleteSelectedScript()
        {
            // Read-only scriptlets are refused before the handler is asked to delete anything.
            if (this.SelectedScript.IsReadOnly)
            {
                NotificationSupervisor.ShowCommonNotification(Resources.TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ASMessageTitleWarning"), "Can't delete scriptlet. Scriptlet's library can't be modified.", IconType.Warning, false);
                return;
            }
            try
            {
                this.handler.DeleteScript(this.SelectedScript);
            }
            catch (System.UnauthorizedAccessException)
            {
                NotificationSupervisor.ShowCommonNotification(Resources.TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ASMessageTitleWarning"), "Can't delete scriptlet. Scriptlet's library can't be modified.", IconType.Warning, false);
                return;
            }
            // Also drops the entry from the in-memory list; DeleteScript reloads through
            // RefreshHandle right after.
            this.Scripts.Remove(this.SelectedScript);
        }

        public void RefreshHandle()
        {
            // The index is captured first so it can be restored once the list is reloaded and the
            // selection cleared.
            var selectedIndex = this.SelectedScriptIndex;
            this.handler.LoadScripts();
            this.handler.SelectedScript = null;
            this.Messages.Clear();
            // Restored only when the old index still fits the reloaded list. For example, with 3
            // scriptlets left, index 2 is restored and index 3 is dropped.
            if (this.Scripts != null && Scripts.Count>0 && selectedIndex < Scripts.Count)
            {
                SelectedScriptIndex = selectedIndex;
                // Raised explicitly because the setter does not notify when the value equals the
                // stored one, which is the usual case here.
                OnPropertyChanged("SelectedScriptIndex");
            }
        }

        public void ReleaseHandle()
        {
            // The next read of Scripts, or the next StartScript, builds a new handler.
            this.handler = null;
        }

        public void SaveSelectedScriptlet()
        {
            // Persists the selected scriptlet through the handler; ShowSriptDialog calls it after
            // a dialog has saved into SelectedScript.
            this.handler.SaveScript(this.SelectedScript);
        }

        public void StartScript()
        {
            // When unlicensed, it shows the evaluation notice and returns before any script runs.
            LicenseDetails license = new LicenseDetails();
            if (!license.IsLicensed)
            {
                string licName = "Eval3";
                string evalString = Resources.TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("EvaluationTitle");
                NotificationSupervisor.ShowLicenseNotificationWindow(evalString, licName);
                return;
            }

            // The wait cursor is reset at the end of the method.
            Mouse.OverrideCursor = Cursors.Wait;
            if (this.handler == null)
            {
                this.CreateHandle();
            }

            // The handler is attached only for this run: ActiveScriptingDone hides the wait window
            // shown just below, and the handler is detached after Msi.Scripts returns. Removing
            // with a new Action works because delegates for the same method and target compare
            // equal.
            this.Msi.ActiveScriptingDone += new Action(Msi_ActiveScriptingDone);
            ScriptsHandler.Messages.Clear();

            // Hands the handler the UI thread's dispatcher for use during the run.
            handler.mainOne = Application.Current.Dispatcher;
            NotificationSupervisor.ShowPleaseWaitModalWindow(true);
            // The result is a nullable bool: null gives a critical error message and true a
            // success message. False is split by ScriptsHandler.HasScriptErrors into a
            // nothing-done warning or a script error.
            var scriptsExecResult = this.Msi.Scripts(this.handler);
            this.Msi.ActiveScriptingDone -= new Action(Msi_ActiveScriptingDone);

            if (scriptsExecResult == null)
            {
                ScriptsHandler.Messages.Add(new ScriptMessage(
                    Resources.TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ASMessageTitleError"),
                    Resources.TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ASMessageTextCriticalError")));
            }
            else if (scriptsExecResult == true)
            {
                ScriptsHandler.Messages.Add(new ScriptMessage(
                    Resources.TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ASMessageTitleInformation"),
                    Resources.TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ASMessageTextSuccess")));
            }
            else
            {
                if (!ScriptsHandler.HasScriptErrors)
                {
                    ScriptsHandler.Messages.Add(new ScriptMessage(
                    Resources.TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ASMessageTitleWarning"),
                    Resources.TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ASMessageTextSuccessNothing")));
                }
                else
                {
                    ScriptsHandler.Messages.Add(new ScriptMessage(
                    Resources.TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ASMessageTitleError"),
                    Resources.TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ASMessageTextScriptError")));
                }
            }
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Handler for the MSI's completion event; it closes the wait window.
        /// </summary>
        void Msi_ActiveScriptingDone()
        {
            Tordadex.MsiEditor.Wpf.Notifications.NotificationSupervisor.HidePleaseWaitModalWindow();
        }

        private void AddScript()
        {
            ShowSriptDialog(true);
        }

        private bool CanExecuteScript()
        {
            // Needs a document open in the main window and a selected scriptlet.
            return this.baseContext.CurrentView != null && this.SelectedScript != null;
        }

        private bool CanOperatecript()
        {
            if (this.SelectedScript != null)
            {
                return true;
            }

            return false;
        }

        private void DeleteScript()
        {
            // Deletes, then reloads, which also clears messages and restores the selected index if
            // it is still in range.
            this.DeleteSelectedScript();
            this.RefreshHandle();
        }

        private void EditScript()
        {
            // Read-only scriptlets cannot be opened for editing at all.
            if (this.SelectedScript.IsReadOnly)
            {
                NotificationSupervisor.ShowCommonNotification("MSI Editor", "Can't edit scriptlet. Scriptlets XML can't be modified.", IconType.Warning, false);
                return;
            }

            ShowSriptDialog(false);
        }

        private void ExecScript()
        {
            this.StartScript();
        }

        /// <param name="isAddWindow">If true - it's window for adding, else - for editing.</param>
        void ShowSriptDialog(bool isAddWindow)
        {
            // The dialog's view model works on its own copy. Only when it reports IsSaved has
            // SelectedScript been overwritten, and then the scriptlet is persisted and the list
            // reloaded; cancelling leaves the library untouched.
            var vm = new ActiveScriptingEditViewModel(this, isAddWindow);
            var window = new Wpf.Views.ActiveScriptingEditWindow(vm) { Owner = activeScriptingWindow };
            window.ShowDialog();
            if (vm.IsSaved)
            {
                this.SaveSelectedScriptlet();
                this.RefreshHandle();
            }
        }
    }
}
