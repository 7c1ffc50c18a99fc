/*
 * Builds the window that edits or adds a scriptlet, with an ActiveScriptingEditViewModel as its
 * data. The model's RequestClose event closes the window, and its ValidateForm event makes the
 * window check every control in its visual tree for WPF validation errors and write the result to
 * the model's IsValid. In edit mode the model reads the selected script and becomes the
 * DataContext before InitializeComponent runs; in add mode the path box is read-only, browsing is
 * enabled, the title changes and the DataContext is set afterwards. The browse button picks a file
 * path and hands it to the model.
 */
namespace Tordadex.MsiEditor.Wpf.Views
{
    #region Using Directives

    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    using Tordadex.MsiEditor.Wpf.Configuration;
    using Tordadex.MsiEditor.Wpf.ViewModels;
    using Microsoft.Win32;
    using TranslationByMarkupExtension;

    #endregion Using Directives

    /// <summary>
    /// The active scripting.
    /// </summary>
    public partial class ActiveScriptingEditWindow
    {
        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the ActiveScriptingEditWindow class.
        /// </summary>
        /// <param name="model">
        /// The model.
        /// </param>
        public ActiveScriptingEditWindow(ActiveScriptingEditViewModel model)
        {        
            // Reading the script before InitializeComponent means the bindings that
            // InitializeComponent creates start out against the already filled model.
            if (!model.IsAddWindow)
            {
                model.ReadSelectedScript();
                this.DataContext = model;
            }

            InitializeComponent();

            model.RequestClose += (s, e) => this.Close();
            // The validation state sits on the window's controls, not on the model, so only the
            // window can recompute IsValid when the model asks.
            model.ValidateForm += (s, e) => this.IsFormValid();

            if (model.IsAddWindow)
            {
                tbPath.IsReadOnly = true;
                btBrowse.IsEnabled = true;
                Title = ResxTranslationProvider.TranslateFromResource("ASWindowEditTitleAdd");
                this.DataContext = model;
            }
        }

        #endregion Constructors and Destructors

        #region Methods

        /// <summary>
        /// The is form valid.
        /// </summary>
        private void IsFormValid()
        {
            var context = this.DataContext as ActiveScriptingEditViewModel;

            if (context == null)
            {
                return;
            }

            // The walk starts at the window itself and so covers every control in it.
            context.IsValid = this.IsValid(this);
        }
       
        /// <summary>
        /// The is valid.
        /// </summary>
        /// <param name="parent">
        /// The parent.
        /// </param>
        /// <returns>
        /// The result.
        /// </returns>
        private bool IsValid(DependencyObject parent)
        {
            var context = this.DataContext as ActiveScriptingEditViewModel;

            if (context == null)
            {
                return false;
            }

            // The search is depth first and stops at the first error. For example, window, then
            // grid, then a text box with an error gives false without visiting the grid's later
            // children.
            if (Validation.GetHasError(parent))
            {
                return false;
            }

            // A leaf has zero children, so the loop is skipped and the leaf counts as valid.
            for (int i = 0; i != VisualTreeHelper.GetChildrenCount(parent); ++i)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (!this.IsValid(child))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The btBrowse_Click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void btBrowse_Click(object sender, RoutedEventArgs e)
        {
            var context = this.DataContext as ActiveScriptingEditViewModel;
            if (context == null)
            {
                return;
            }

            // With OverwritePrompt off, picking an existing file raises no confirmation; the
            // dialog only chooses a path.
            var saveFileDialog = new SaveFileDialog
                {
                    CustomPlaces =
                        {
                            new FileDialogCustomPlace(Path.GetFullPath(GeneralConfig.ActiveScriptingScriptletsPath))
                        },
                    InitialDirectory = Path.GetFullPath(GeneralConfig.ActiveScriptingScriptletsPath),
                    Title = "Choose a file, to save scriptlet",
                    Filter = "Scriptlets|*.xml|All Files|*.*",
                    OverwritePrompt = false
                };

            var result = saveFileDialog.ShowDialog();

            // ShowDialog returns a nullable bool, and only true (OK) goes on. Cancel gives false
            // and changes nothing.
            if (result == true)
            {
                context.ChangeSelectedScriptletFilePath(saveFileDialog.FileName);

                // ScriptInfo raises no change notification, so the path box is refreshed here.
                tbPath.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
            }
        }

        /// <summary>
        /// The window_ closing.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Moving focus to the owner returns the user to the window that opened this one.
            if (this.Owner != null)
            {
                this.Owner.Focus();
            }
        }

        #endregion Methods
    }
}
