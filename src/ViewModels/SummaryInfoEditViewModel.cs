/*
 * Backs a window for editing an MSI package's summary information. The constructor copies each
 * editable summary value from Msi.SummaryInformation into a bound property and subscribes to
 * summary and transform changes, so the edit fields reload when the model changes elsewhere.
 * SaveSummary snapshots the current model values, writes the edited ones back, and records an
 * EditSummaryInfoOperation built from the snapshot. Closing the window detaches the event handlers
 * that the constructor attached. Timestamp-style fields such as created and last saved are read
 * straight from the model and are never written here.
 */
using System.Collections;
using System.Windows;
using Tordadex.MsiEditor.Wpf.Commands;
using Tordadex.MsiEditor.Wpf.Helpers;
using Tordadex.MsiEditor.UndoRedo;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    /// <summary>
    /// View model for the summary-information dialog; one instance serves one open window and reads
    /// and writes the Msi owned by the given MsiViewModel.
    /// </summary>
    public class SummaryInfoEditViewModel : ViewModelBase
    {
        /// <summary>
        /// Shared parent view model; supplies the Msi, the transform state and the changed flag,
        /// and is the source of TransformChanged.
        /// </summary>
        MsiViewModel MsiVM;

        public Msi Msi
        {
            get { return MsiVM.Msi; }
        }
        Command windowClosingCommand;
        public Command WindowClosingCommand
        {
            get
            {
                return windowClosingCommand ?? (windowClosingCommand = new Command(WindowClosing));
            }
        }
        Command closeWindowCommand;
        public Command CloseWindowCommand
        {
            get
            {
                return closeWindowCommand ?? (closeWindowCommand = new Command(CloseWindow));
            }
        }
        Command saveSummaryCommand;

        public Command SaveSummaryCommand
        {
            get
            {
                return saveSummaryCommand ?? (saveSummaryCommand = new Command(SaveSummary));
            }
        }

        Command newGuidCommand;

        public Command NewGuidCommand
        {
            get
            {
                // The package code can only be regenerated while IsTransformApplied is false, so
                // it is locked when a transform is applied or the package is read-only.
                return newGuidCommand ?? (newGuidCommand = new Command(NewGuid, _ => !IsTransformApplied));
            }
        }

        public bool IsTransformApplied
        {
            // True in either case, so the one flag locks editing both for an applied transform and
            // for read-only mode.
            get { return MsiVM.IsTransformApplied || MsiVM.Msi.IsReadOnlyMode; }
        }

        /// <summary>
        /// Runs on MsiViewModel.TransformChanged: it tells bindings to re-read IsTransformApplied
        /// and then reloads every edit field from the model, dropping any unsaved edits.
        /// </summary>
        void OnTransformChanged()
        {
            OnPropertyChanged("IsTransformApplied");
            InitSummaryInfoProperties();
        }


        private void NewGuid(object param)
        {
            // Sets only the bound field, not the model; the new value reaches the package only if
            // SaveSummary runs. The format is the GUID's 36 hyphenated hex characters, upper-cased
            // and wrapped in braces.
            SummaryInfoPackageCode = "{" + System.Guid.NewGuid().ToString().ToUpper() + "}";
        }

        private void SaveSummary(object param)
        {
            // Pre-edit snapshot keyed by field name; it is handed to EditSummaryInfoOperation
            // below. It must be taken before any setter runs, or it would hold the new values.
            Hashtable values = new Hashtable();

            MsiSummaryInformation msiSummaryInformation = Msi.SummaryInformation;

            values.Add("Title", msiSummaryInformation.Title);
            values.Add("Author", msiSummaryInformation.Author);
            values.Add("Subject", msiSummaryInformation.Subject);
            values.Add("Comments", msiSummaryInformation.Comments);
            values.Add("Keywords", msiSummaryInformation.KeyWords);
            values.Add("Language", msiSummaryInformation.Language);
            values.Add("PackageCode", msiSummaryInformation.PackageCode);
            values.Add("CodePage", msiSummaryInformation.CodePage);
            values.Add("Platform", msiSummaryInformation.Platform);
            // The "Schema" key holds the PageCount value, matching how SummaryInfoSchema is loaded
            // from and saved to PageCount.
            values.Add("Schema", msiSummaryInformation.PageCount);
            values.Add("Security", msiSummaryInformation.Security);
            values.Add("ImageType", msiSummaryInformation.ImageType);
            values.Add("RequireElevatedPriv", msiSummaryInformation.IsRequireElevatedPrivileges);

            // Detached before writing, so any SummaryInfoChanged raised by the setters below
            // cannot call InitSummaryInfoProperties and overwrite the edit fields that have not
            // been copied yet.
            Msi.SummaryInformation.SummaryInfoChanged -= OnSummaryInfoChanged;

            Msi.SummaryInformation.Title = SummaryInfoTitle;
            Msi.SummaryInformation.Author = SummaryInfoAuthor;
            Msi.SummaryInformation.Subject = SummaryInfoSubject;
            Msi.SummaryInformation.Comments = SummaryInfoComments;
            Msi.SummaryInformation.KeyWords = SummaryInfoKeywords;
            Msi.SummaryInformation.Platform = SummaryInfoPlatform;
            Msi.SummaryInformation.Language = SummaryInfoLanguage;

            Msi.SummaryInformation.PackageCode = SummaryInfoPackageCode;
            Msi.SummaryInformation.PageCount = SummaryInfoSchema;

            Msi.SummaryInformation.Security = SummaryInfoSecurity;
            Msi.SummaryInformation.ImageType = SummaryInfoImageType;

            short codePage;

            // The code page is edited as text, so it is written only if it parses as a 16-bit
            // integer: "1252" sets 1252, while "abc" or "70000" fails and leaves the existing code
            // page unchanged.
            if(short.TryParse(SummaryInfoCodePage, out codePage))
            {
                Msi.SummaryInformation.CodePage = codePage;
            }

            Msi.SummaryInformation.IsRequireElevatedPrivileges = SummaryInfoElevatedPrivileges;

            // Built from the old-value snapshot after the model already holds the new values; Do()
            // is called on it directly.
            EditSummaryInfoOperation undo = new EditSummaryInfoOperation(Msi, values);
            undo.Do();

            // Marks the package as modified and then closes the dialog, which works only if the
            // command parameter is the Window.
            MsiVM.SetIsMsiChanged(true);
            CloseWindow(param);
        }


        private void CloseWindow(object param)
        {
            // The command parameter is expected to be the dialog Window; any other value makes
            // this a no-op, leaving the window open and the handler attached.
            Window window = param as Window;

            if (window == null)
            {
                return;
            }

            // Detached before Close so that later summary changes no longer reach this instance.
            Msi.SummaryInformation.SummaryInfoChanged -= OnSummaryInfoChanged;

            window.Close();
        }

        /// <summary>
        /// Detaches both handlers, however the window closes, and hands focus back to the owner
        /// window as this one closes; assumes the window was shown with an Owner set.
        /// </summary>
        private void WindowClosing(object param)
        {
            Msi.SummaryInformation.SummaryInfoChanged -= OnSummaryInfoChanged;
            MsiVM.TransformChanged -= OnTransformChanged;
            Window window = param as Window;
            if (window == null)
            {
                return;
            }
            window.Owner.Focus();
        }


        #region SummaryInfoEditViewModel members

        /// <summary>
        /// Backing fields for the editable copies; they diverge from the model while the user edits
        /// and are copied back only by SaveSummary.
        /// </summary>
        private string summaryInfoPackageCode;
        private string summaryInfoTitle;
        private string summaryInfoAuthor;
        private string summaryInfoSubject;
        private string summaryInfoComments;
        private string summaryInfoKeywords;
        private string summaryInfoPlatform;
        private string summaryInfoLanguage;
        private int summaryInfoSchema;
        private int summaryInfoSecurity;
        private string summaryInfoImageType;

        private bool summaryInfoElevatedPrivileges;
        /// <summary>
        /// Held as a string, unlike the model's numeric CodePage, so the bound text can hold any
        /// input until SaveSummary parses it.
        /// </summary>
        private string summaryInfoCodePage;

        /// <summary>
        /// Handler attached in the constructor; any change to the model's summary information
        /// reloads all edit fields.
        /// </summary>
        private void OnSummaryInfoChanged(object sender, System.EventArgs eventArgs)
        {
            InitSummaryInfoProperties();
        }

        /// <summary>
        /// Copies every editable model value into its bound property; each setter raises
        /// PropertyChanged only for values that actually differ.
        /// </summary>
        private void InitSummaryInfoProperties()
        {
            SummaryInfoTitle = Msi.SummaryInformation.Title;
            SummaryInfoAuthor = Msi.SummaryInformation.Author;
            SummaryInfoSubject = Msi.SummaryInformation.Subject;
            SummaryInfoComments = Msi.SummaryInformation.Comments;
            SummaryInfoKeywords = Msi.SummaryInformation.KeyWords;
            SummaryInfoPlatform = Msi.SummaryInformation.Platform;
            SummaryInfoLanguage = Msi.SummaryInformation.Language;
            SummaryInfoPackageCode = Msi.SummaryInformation.PackageCode;
            SummaryInfoSchema = Msi.SummaryInformation.PageCount;

            SummaryInfoSecurity = Msi.SummaryInformation.Security;
            SummaryInfoImageType = Msi.SummaryInformation.ImageType;

            // Converted to text here and parsed back in SaveSummary.
            SummaryInfoCodePage = Msi.SummaryInformation.CodePage.ToString();
            SummaryInfoElevatedPrivileges = Msi.SummaryInformation.IsRequireElevatedPrivileges;
        }

        public string SummaryInfoPackageCode
        {
            get { return summaryInfoPackageCode; }
            // Each setter below follows the same rule: an equal value returns early without
            // notification, and any other value is stored and then announced by property name.
            set
            {
                if (summaryInfoPackageCode == value)
                {
                    return;
                }
                summaryInfoPackageCode = value;
                OnPropertyChanged("SummaryInfoPackageCode");
            }
        }

        public string SummaryInfoTitle
        {
            get { return summaryInfoTitle; }
            set
            {
                if (value == summaryInfoTitle)
                {
                    return;
                }
                summaryInfoTitle = value;
                OnPropertyChanged("SummaryInfoTitle");
            }
        }

        public string SummaryInfoAuthor
        {
            get { return summaryInfoAuthor; }
            set
            {
                if (value == summaryInfoAuthor)
                {
                    return;
                }
                summaryInfoAuthor = value;
                OnPropertyChanged("SummaryInfoAuthor");
            }
        }

        public string SummaryInfoSubject
        {
            get { return summaryInfoSubject; }
            set
            {
                if (value == summaryInfoSubject)
                {
                    return;
                }
                summaryInfoSubject = value;
                OnPropertyChanged("SummaryInfoSubject");
            }
        }

        public string SummaryInfoComments
        {
            get { return summaryInfoComments; }
            set
            {
                if (value == summaryInfoComments)
                {
                    return;
                }
                summaryInfoComments = value;
                OnPropertyChanged("SummaryInfoComments");
            }
        }

        public string SummaryInfoKeywords
        {
            get { return summaryInfoKeywords; }
            set
            {
                if (summaryInfoKeywords == value)
                {
                    return;
                }
                summaryInfoKeywords = value;
                OnPropertyChanged("SummaryInfoKeywords");
            }
        }

        public string SummaryInfoPlatform
        {
            get { return summaryInfoPlatform; }
            set
            {
                if (summaryInfoPlatform == value)
                {
                    return;
                }
                summaryInfoPlatform = value;
                OnPropertyChanged("SummaryInfoPlatform");
            }
        }

        public string SummaryInfoLanguage
        {
            get { return summaryInfoLanguage; }
            set
            {
                if (summaryInfoLanguage == value)
                {
                    return;
                }
                summaryInfoLanguage = value;
                OnPropertyChanged("SummaryInfoLanguage");
            }
        }

        public int SummaryInfoSchema
        {
            get { return summaryInfoSchema; }
            set
            {
                if (value == summaryInfoSchema)
                {
                    return;
                }
                summaryInfoSchema = value;
                OnPropertyChanged("SummaryInfoSchema");
            }
        }

        public int SummaryInfoSecurity
        {
            get { return summaryInfoSecurity; }
            set
            {
                if (value == summaryInfoSecurity)
                {
                    return;
                }
                summaryInfoSecurity = value;
                OnPropertyChanged("SummaryInfoSecurity");
            }
        }

        public string SummaryInfoImageType
        {
            get { return summaryInfoImageType; }
            set
            {
                if (summaryInfoImageType == value)
                {
                    return;
                }
                summaryInfoImageType = value;
                OnPropertyChanged("SummaryInfoImageType");
            }
        }

        public bool SummaryInfoElevatedPrivileges
        {
            get { return summaryInfoElevatedPrivileges; }
            set
            {
                if (summaryInfoElevatedPrivileges == value)
                {
                    return;
                }
                summaryInfoElevatedPrivileges = value;
                OnPropertyChanged("SummaryInfoElevatedPrivileges");
            }
        }
        public string SummaryInfoCodePage
        {
            get { return summaryInfoCodePage; }
            set
            {
                if (summaryInfoCodePage == value)
                {
                    return;
                }
                summaryInfoCodePage = value;
                OnPropertyChanged("SummaryInfoCodePage");
            }
        }

        /// <summary>
        /// These four read-only properties read the model on every get and raise no change
        /// notification, so bindings pick up new model values only when they re-read them.
        /// </summary>
        public string SummaryInfoLastSavedBy
        {
            get { return Msi.SummaryInformation.LastSavedBy; }
        }

        public string SummaryInfoCreated
        {
            get { return Msi.SummaryInformation.CreateDate; }
        }

        public string SummaryInfoSaved
        {
            get { return Msi.SummaryInformation.LastSaved; }
        }

        public string SummaryInfoAdminInstall
        {
            // Reads the model's LastPrinted value.
            get { return Msi.SummaryInformation.LastPrinted; }
        }

        #endregion

        /// <summary>
        /// Expects a non-null view model whose Msi already has SummaryInformation; both
        /// dereferences happen here.
        /// </summary>
        public SummaryInfoEditViewModel(MsiViewModel vm)
        {
            MsiVM = vm;
            // Subscriptions made here are removed in WindowClosing; the window must therefore
            // close through that command, or this instance stays attached to both sources.
            MsiVM.TransformChanged += OnTransformChanged;
            Msi.SummaryInformation.SummaryInfoChanged += OnSummaryInfoChanged;
            // Runs after subscribing, so the fields start equal to the model.
            InitSummaryInfoProperties();
        }
    }
}
