/*
 * Backs the dialog that adds or edits one scriptlet, working on a private copy (tempScript) built
 * in the constructor. In edit mode the copy is filled from the parent list's selected scriptlet;
 * in add mode it only gets a default library file path. External editors are launched through a
 * ScriptEditing instance created over that copy, and the editor list comes from that instance.
 * Saving copies the working copy back into the parent's SelectedScript, sets IsSaved and raises
 * RequestClose; the parent then persists and reloads the library. The view answers ValidateForm by
 * setting IsValid, which decides whether saving is enabled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using Tordadex.MsiEditor.ActiveScripting;
using Tordadex.MsiEditor.Wpf.Commands;
using Tordadex.MsiEditor.Wpf.Notifications;
using Microsoft.Win32;
using Wpf = Tordadex.MsiEditor.Wpf;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Wpf.Resources.TranslationByMarkupExtension;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    /// <summary>
    /// ViewModel of the script's editing window.
    /// </summary>
    public class ActiveScriptingEditViewModel : INotifyPropertyChanged
    {
        #region ----EVENTS----

        /// <summary>
        /// Starts with an empty handler, so SaveToBase can raise it without a null check.
        /// </summary>
        public event EventHandler RequestClose = (s, e) => { };
        /// <summary>
        /// Raised from CanSaveToBase each time the save command's availability is queried;
        /// CanSaveToBase reads IsValid right after raising it, so a handler must set IsValid
        /// synchronously for the result to reflect the form.
        /// </summary>
        public event EventHandler ValidateForm = (s, e) => { };
        #endregion


        #region -----FIELDS-----
        /// <summary>
        /// Working copy that the dialog edits; the parent's scriptlet changes only when SaveToBase
        /// copies this back.
        /// </summary>
        ScriptInfo tempScript;
        /// <summary>
        /// Parent list view model: it supplies the scriptlet to edit, the existing names for the
        /// uniqueness check and the target of the save.
        /// </summary>
        ActiveScriptingViewModel baseContext;
        /// <summary>
        /// Created over tempScript in the constructor, so editors work on the working copy; it also
        /// owns the map of editor names to executable paths.
        /// </summary>
        ScriptEditing scrEditor;
        #endregion


        #region -----PROPERTIES-----

        public bool IsWindowShowing { get; set; }

        /// <summary>
        /// Index of the row the view has selected in Properties; DelProp removes at this index and
        /// CanDelProp requires it to be non-negative.
        /// </summary>
        public int PropertiesSelectedIndex { get; set; }

        public bool IsAddWindow { get; set; }

        /// <summary>
        /// Set only by SaveToBase; the parent reads it after the dialog closes to decide whether to
        /// persist and reload.
        /// </summary>
        public bool IsSaved { get; private set; }

        /// <summary>
        /// Editing scriplet
        /// </summary>
        public ScriptInfo Scriptlet
        {
            get { return tempScript; }
            set { tempScript = value; }
        }

        /// <summary>
        /// List of editors
        /// </summary>
        public ObservableCollection<string> EditorsList
        {
            get
            {
                // Rebuilds the list from Editors on every read, so an editor added in SelectEditor
                // appears once change notification for EditorsList is raised.
                UpdateEditorsList();
                return editorsList;
            }
        }

        /// <summary>
        /// Selected editor
        /// </summary>
        public string SelectedEditor
        {
            get { return selectedEditor; }
            set
            {
                selectedEditor = value;
                OnPropertyChanged("SelectedEditor");
            }
        }

        /// <summary>
        /// Window visibility for dialogs and mesageboxes
        /// </summary>
        public Visibility WindowVisibility { get; set; }

        /// <summary>
        /// Properties of editable scriplet.
        /// </summary>
        public ObservableCollection<ScriptProperty> Properties
        {
            get
            {
                // With no scriptlet the getter returns null and the setter ignores the value.
                if (this.Scriptlet == null) return null;
                return this.Scriptlet.Properties;
            }
            set
            {
                if (this.Scriptlet != null)
                    this.Scriptlet.Properties = value;
            }
        }

        /// <summary>
        /// Command for saving scriptlet in database.
        /// </summary>
        public Command SaveItCommand
        {
            get
            {
                // Save is enabled only when CanSaveToBase reports the form valid, and that check
                // raises ValidateForm on every query.
                return this.saveItCommand ?? (this.saveItCommand = new Command(
                    param => this.SaveToBase(),
                    param => this.CanSaveToBase()));
            }
        } Command saveItCommand;

        /// <summary>
        /// Command for editing scriptlet in selected external application.        
        /// </summary>
        public Command EditScriptCommand
        {
            // Enabled only when the selected name is a key of Editors, which EditScriptlet relies
            // on for its dictionary lookup.
            get { return this.editScriptCommand ?? (this.editScriptCommand = new Command(param => this.EditScriptlet(), param => this.SelectedEditor != null && this.Editors.ContainsKey(this.SelectedEditor))); }
        } Command editScriptCommand;

        /// <summary>
        /// Command for adding property.
        /// </summary>
        public Command AddPropCommand
        {
            get { return this.addPropCommand ?? (this.addPropCommand = new Command(param => this.AddProp(), null)); }
        } Command addPropCommand;

        /// <summary>
        /// Command for deleting property.
        /// </summary>
        public Command DelPropCommand
        {
            // Gated by CanDelProp, which needs a non-empty property list and a non-negative
            // selected index.
            get { return this.delPropCommand ?? (this.delPropCommand = new Command(param => this.DelProp(), param => this.CanDelProp())); }
        } Command delPropCommand;

        /// <summary>
        /// Shows XmlValidationRule
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// Command for selecting editor.
        /// </summary>
        public Command SelectEditorCommand
        {
            get { return this.selectEditorCommand ?? (this.selectEditorCommand = new Command(param => this.SelectEditor(), null)); }
        } Command selectEditorCommand;

        /// <summary>
        /// Gets executables for scriptlet editing
        /// </summary>
        private Dictionary<string, string> Editors { get { return this.scrEditor.Editors; } }



        #endregion

        #region -----METHODS-----

        public ActiveScriptingEditViewModel(ActiveScriptingViewModel asvm, bool isAdd)
        {
            this.baseContext = asvm;
            // The working copy is always a fresh ScriptInfo, so the parent's object is not touched
            // until save.
            this.tempScript = new ScriptInfo();

            IsAddWindow = isAdd;
            if (!IsAddWindow)
                ReadSelectedScript();
            else
            {
                // A new scriptlet goes into the same file as the first listed scriptlet. With no
                // scriptlets, or when that first path is empty, it defaults to defaultLib.xml
                // under the scriptlets folder. For example, a first script at C:\s\lib.xml gives
                // that path, and an empty list gives ActiveScriptingScriptletsPath\defaultLib.xml.
                var dPath = string.Empty;
                if (asvm.Scripts != null && asvm.Scripts.Count > 0)
                    dPath = asvm.Scripts[0].FilePath;
                tempScript.FilePath = string.IsNullOrEmpty(dPath) ? Path.Combine(GeneralConfig.ActiveScriptingScriptletsPath, "defaultLib.xml") : dPath;
            }

            // Built last, on the same object that was just filled, so the editor helper and the
            // dialog share one scriptlet.
            this.scrEditor = new ScriptEditing(tempScript);
        }

        /// <summary>
        /// Reading selected scriptlet from database.
        /// </summary>
        public void ReadSelectedScript()
        {
            // Fills the working copy from the parent's selection through ScriptInfo.Copy; the
            // parent's object itself is not kept here.
            Scriptlet.Copy(baseContext.SelectedScript);
        }

        /// <summary>
        /// Editing scriptlet in predefined editor.
        /// </summary>
        public void EditScriptlet()
        {
            // SelectedEditor must be a key of Editors; EditScriptCommand can run only then.
            this.scrEditor.ExecApplicationPath = this.Editors[this.SelectedEditor];
            // A skeleton body is created first, so a scriptlet that has only a sub name still
            // opens with a Sub block.
            PrepareScriptletBody();
            this.scrEditor.EditBody();
        }

        void PrepareScriptletBody()
        {
            // Runs only when there is no body yet and a sub name is set, so an existing body is
            // never overwritten. For example, SubName Fix gives "Sub Fix", a CRLF, then "End Sub".
            if (Scriptlet.Body == null && Scriptlet.SubName != null)
            {
                string scriptletContent = string.Empty;
                scriptletContent = "Sub " + Scriptlet.SubName;
                scriptletContent += "\r\nEnd Sub";

                Scriptlet.Body = scriptletContent;
            }
        }

        public void ChangeSelectedScriptletFilePath(string newPath)
        {
            // Changes only the working copy; the new path reaches the parent on save.
            this.Scriptlet.FilePath = newPath;
        }

        void SelectEditor()
        {
            // Any .exe may be picked. It is stored in Editors keyed by its file name, so for
            // example C:\Tools\np.exe becomes key np.exe and is then selected.
            var dialog = new OpenFileDialog();
            dialog.Multiselect = false;
            dialog.Filter = "Executable files|*.exe";
            var dialogResult = dialog.ShowDialog();
            if (dialogResult == true && dialogResult.HasValue)
            {
                // A name already present keeps its first path; two executables with the same file
                // name share one entry.
                if (!Editors.ContainsKey(Path.GetFileName(dialog.FileName)))
                {
                    Editors.Add(Path.GetFileName(dialog.FileName), dialog.FileName);
                    // Raised so bindings reread EditorsList, which rebuilds itself from Editors.
                    OnPropertyChanged("EditorsList");
                }

                this.SelectedEditor = Path.GetFileName(dialog.FileName);
            }
        }
        /// <summary>
        /// A single collection instance is kept; UpdateEditorsList clears and refills it rather
        /// than replacing it, so bound lists stay attached.
        /// </summary>
        ObservableCollection<string> editorsList;
        string selectedEditor;

        void UpdateEditorsList()
        {
            if (editorsList == null)
                editorsList = new ObservableCollection<string>();

            // The Windows script hosts stay in Editors but are not offered in the list.
            string[] exclusions = new string[] { "wscript.exe", "cscript.exe" };
            // When Editors is null, the list keeps its previous contents.
            if (this.Editors != null)
            {
                this.editorsList.Clear();
                foreach (var item in this.Editors)
                {
                    if (!exclusions.Contains(item.Key))
                        this.editorsList.Add(item.Key);
                }
            }
        }

        bool IsNameUnique(string scrName)
        {
            // Compares case-sensitively under the current culture against every loaded scriptlet
            // name; an empty list makes any name unique.
            return baseContext.Scripts.All(script => !scrName.Equals(script.Name, StringComparison.CurrentCulture));
        }

        /// <summary>
        /// Saving current scriptlet to database.
        /// </summary>
        void SaveToBase()
        {
            // Gives the copy a target when nothing is selected in the parent.
            if (baseContext.SelectedScript == null)
                baseContext.SelectedScript = new ScriptInfo();

            // Uniqueness is checked only when adding; edit mode does not compare names.
            if (IsAddWindow)
            {
                var name = tempScript.Name;
                if (!this.IsNameUnique(name))
                {
                    NotificationSupervisor.ShowCommonNotification(
                        ResxTranslationProvider.TranslateFromResource("ASAddWindowNotUniqueTitle"),
                        ResxTranslationProvider.TranslateFromResource("ASAddWindowNotUniqueText"),
                        IconType.Warning, false);
                    // The dialog stays open and nothing is copied, so the user can rename and save
                    // again.
                    return;
                }
            }

            // Makes sure a scriptlet that has a sub name but no body is saved with the skeleton
            // body.
            PrepareScriptletBody();

            // Writes the working copy into the parent's selected scriptlet; the parent persists it
            // after it sees IsSaved.
            this.baseContext.SelectedScript.Copy(this.tempScript);
            IsSaved = true;
            // Closing here ends ShowDialog in the parent, which then checks IsSaved.
            RequestClose(new object(), new EventArgs());
        }

        /// <summary>
        /// Gets possibility to save current scriptlet to database.
        /// </summary>
        /// <returns>True is all is right.</returns>
        bool CanSaveToBase()
        {
            if (Scriptlet == null)
            { return false; }

            // The view's handler sets IsValid from its validation rules, and the result is read
            // right after.
            ValidateForm(new object(), new EventArgs());

            return IsValid;
        }

        /// <summary>
        /// Adding scriptlet property.
        /// </summary>
        void AddProp()
        {
            Scriptlet.Properties.Add(new ScriptProperty());
        }

        /// <summary>
        /// Delete scriplet property.
        /// </summary>
        void DelProp()
        {
            // Uses the view's selected row index; CanDelProp has already required a non-empty list
            // and a non-negative index.
            Scriptlet.Properties.RemoveAt(this.PropertiesSelectedIndex);
        }

        /// <summary>
        /// Gets possibility to delete property.
        /// </summary>
        /// <returns>Trur if it's possible.</returns>
        bool CanDelProp()
        {
            return Scriptlet != null && (Scriptlet.Properties != null
                && Scriptlet.Properties.Count != 0 && this.PropertiesSelectedIndex >= 0);
        }

        #endregion

        #region -----INotifyPropertyChanged MEMBERS and METHODS-----

        /// <summary>
        /// Event implementing INotifyPropertyChanged interface for support
        /// TwoWay binding.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Event firing when some property has been changed.
        /// </summary>
        /// <param name="propName">Property name.</param>
        private void OnPropertyChanged(string propName)
        {
            // Nothing is raised when no view is bound.
            if (null != PropertyChanged)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        #endregion
    }
}
