/*
 * Backs the options dialog. It copies the language and auto-save-history settings out of
 * GeneralConfig when created, lets the view edit those copies, and writes them back on Apply or
 * Ok. Ok and Cancel raise WindowClose so the view can close itself, and Cancel drops edits simply
 * by not saving. Saving also switches the TranslationManager culture at once, so the UI language
 * changes without a restart.
 */
using System;
using System.Globalization;
using Tordadex.MsiEditor.Wpf.Commands;
using Tordadex.MsiEditor.Wpf.Configuration;
using TranslationByMarkupExtension;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    /// <summary>
    /// View Model to Options Dialog
    /// </summary>
    public class OptionsDialogViewModel : ViewModelBase
    {
        private LanguageType language;

        private bool? isAutoSaveHistory;

        /// <summary>
        /// Initializes a new instance of the <see cref="OptionsDialogViewModel"/> class.
        /// </summary>
        public OptionsDialogViewModel()
        {
            // Loading goes through the property setters, so IsAutoSaveHistory is already coerced
            // to a non-null value when the dialog opens.
            LoadModel();
            this.Apply = new Command(param => this.SaveSettings(), null);
            this.Ok = new Command(param =>
            {
                this.SaveSettings();
                this.OnWindowClose(param);
            }, null);
            this.Cancel = new Command(param =>
            {
                this.OnWindowClose(param);
            }, null);
        }

        /// <summary>
        /// Occurs when window should close
        /// </summary>
        public event EventHandler WindowClose;

        public Command Apply { get; set; }

        public Command Ok { get; set; }

        public Command Cancel { get; set; }

        public bool? IsAutoSaveHistory
        {
            get
            {
                return this.isAutoSaveHistory;
            }

            set
            {
                // A null from the view, such as an indeterminate check box, is stored as false, so
                // the getter returns true or false from construction on.
                this.isAutoSaveHistory = value ?? false;
                this.OnPropertyChanged("IsAutoSaveHistory");
            }
        }

        /// <summary>
        /// Gets or sets the current UI Language
        /// </summary>
        public LanguageType Language
        {
            get
            {
                return this.language;
            }

            set
            {
                // Change notification is raised only when the value really differs.
                if (this.language != value)
                {
                    this.language = value;
                    this.OnPropertyChanged("Language");
                }
            }
        }

        /// <summary>
        /// Init data model
        /// </summary>
        private void LoadModel()
        {
            this.Language = GeneralConfig.Language;            
            this.IsAutoSaveHistory = GeneralConfig.IsAutoSaveHistory;
        }

        /// <summary>
        /// Saves settings into the configuration file
        /// </summary>
        private void SaveSettings()
        {
            if (GeneralConfig.Language != this.language)
            {
                // The config is written only when the language differs from the stored one.
                GeneralConfig.Language = this.language;
            }

            // Maps the enum to a culture; English gives en-US, German gives de-DE, and any other
            // value falls back to en-US.
            switch (this.Language)
            {
                case LanguageType.English:
                    TranslationManager.Instance.CurrentLanguage = new CultureInfo("en-US");
                    break;
                case LanguageType.German:
                    TranslationManager.Instance.CurrentLanguage = new CultureInfo("de-DE");
                    break;
                default:
                    TranslationManager.Instance.CurrentLanguage = new CultureInfo("en-US");
                    break;
            }

            // The auto-save flag is written back every time, and Save then persists both settings.
            GeneralConfig.IsAutoSaveHistory = this.IsAutoSaveHistory;

            GeneralConfig.Save();
        }

        /// <summary>
        /// The command parameter is not passed on; listeners receive this view model and empty
        /// event args.
        /// </summary>
        private void OnWindowClose(object param)
        {
            if (this.WindowClose != null)
            {
                this.WindowClose(this, EventArgs.Empty);
            }
        }
    }
}
