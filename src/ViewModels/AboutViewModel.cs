using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Tordadex.MsiEditor.Wpf.Commands;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Wpf.Licensing;
using System.Reflection;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    /// <summary>
    /// About window view model class
    ///</summary>
    public class AboutViewModel : ViewModelBase
    {
        bool isRegInfoVisible;
        bool isRegKeyNotValid;
        string serialKey;

        public AboutViewModel()
        {
            this.IsRegInfoVisible = TordadexLicense.Details.IsLicensed;
            // The invalid-key message appears only when a key is stored but the license is not
            // valid. With no stored key the dialog opens without an error.
            this.IsRegKeyNotValid = !TordadexLicense.Details.IsLicensed && !string.IsNullOrEmpty(GeneralConfig.SerialKey);
            this.SerialKey = GeneralConfig.SerialKey;
            // ButtonName is a plain auto-property, so its text is computed only here and in
            // Register. It must run after IsRegInfoVisible is set, because the text depends on it.
            SetButtonName();
        }

        /// <summary>
        /// Command to edit registration information.
        ///</summary>
        Command editRegInfoCommand;
        public ICommand EditRegInfoCommand
        {
            get { return this.editRegInfoCommand ?? (this.editRegInfoCommand = new Command(param => this.ChangeEdit(), param => true)); }
        }

        /// <summary>
        /// Command to register product.
        ///</summary>
        Command registerCommand;
        public ICommand RegisterCommand
        {
            get { return this.registerCommand ?? (this.registerCommand = new Command(param => this.Register(), param => true)); }
        }

        /// <summary>
        /// Command to close about window.
        ///</summary>
        Command exitCommand;
        public ICommand ExitCommand
        {
            get { return this.exitCommand ?? (this.exitCommand = new Command(param => this.CloseWindow(), param => true)); }
        }

        /// <summary>
        /// Gets or sets register button name.
        ///</summary>
        public string ButtonName { get; set; }

        /// <summary>
        /// Calls all subscribers to handle window.
        /// </summary>
        void CloseWindow()
        {
            this.RaiseRequestClose(new object(), new EventArgs());
        }

        /// <summary>
        /// Gets or sets serial key.
        ///</summary>
        public string SerialKey
        {
            get { return this.serialKey; }
            set
            {
                this.serialKey = value;
                this.OnPropertyChanged("SerialKey");
            }
        }

        /// <summary>
        /// Gets product copyright from assembly manifest. 
        ///</summary>
        public string ProductCopyright
        {
            // Takes the AssemblyCopyrightAttribute that the build gives the executing assembly.
            get { return ((AssemblyCopyrightAttribute)Attribute.GetCustomAttributes(Assembly.GetExecutingAssembly(), typeof(AssemblyCopyrightAttribute), false)[0]).Copyright; }
        }

        /// <summary>
        /// Gets product version from assembly manifest. 
        ///</summary>
        public string Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(3); }
        }

        /// <summary>
        /// Gets or sets visibility of license info grid over About window.
        ///</summary>
        public bool IsRegInfoVisible
        {
            get { return this.isRegInfoVisible; }
            set
            {
                this.isRegInfoVisible = value;
                this.OnPropertyChanged("IsRegInfoVisible");
            }
        }

        /// <summary>
        /// Gets or sets visibility of "registation key is not valid" message in license info grid.
        ///</summary>
        public bool IsRegKeyNotValid
        {
            get { return this.isRegKeyNotValid; }
            set
            {
                this.isRegKeyNotValid = value;
                this.OnPropertyChanged("IsRegKeyNotValid");
            }
        }

        /// <summary>
        /// Toggles display of license info.
        ///</summary>
        void ChangeEdit()
        {
            this.IsRegInfoVisible = !this.IsRegInfoVisible;
        }

        /// <summary>
        /// Hides license info if it is displayed.
        /// Otherwise checks entered serial key for validness and saves it if it is valid.
        ///</summary>
        void Register()
        {
            // While the license info is shown, the button acts as "change product key": it only
            // hides the grid and validates nothing.
            if (this.IsRegInfoVisible)
            {
                this.IsRegInfoVisible = !this.IsRegInfoVisible;
            }
            else if (KeyValidator.IsValid(this.SerialKey))
            {
                // The key is stored and saved only after KeyValidator accepts it. A rejected key
                // never reaches GeneralConfig.
                GeneralConfig.SerialKey = this.SerialKey;
                GeneralConfig.Save();

                // Visibility follows the license state instead of being forced to true, so an
                // accepted key that does not license the product keeps the grid hidden.
                this.IsRegInfoVisible = TordadexLicense.Details.IsLicensed;
                this.IsRegKeyNotValid = false;
            }
            else
            {
                this.IsRegKeyNotValid = true;
            }
            // Every branch may change IsRegInfoVisible, so the button text is recomputed
            // afterwards.
            SetButtonName();
        }

        /// <summary>
        /// Sets register button name dependent on license info grid displaying.
        ///</summary>
        void SetButtonName()
        {
            // The "Register" text is used while the info grid is hidden, and "ChangeProductKey"
            // while it is shown.
            this.ButtonName = Resources.TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource(!this.IsRegInfoVisible ? "AboutView.ButtonRegister" : "AboutView.ButtonChangeProductKey");
            this.OnPropertyChanged("ButtonName");
        }
    }
}
