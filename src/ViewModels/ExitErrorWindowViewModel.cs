/*
 * Backs a window that reports a fatal error, showing a title and message. It offers two actions,
 * opening the newest log file and following a support email hyperlink. Both commands are created
 * on first use. Both actions catch their own failures and show a translated notification instead
 * of throwing. The support address comes from GeneralConfig unless a value has been set.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Documents;

using Tordadex.Common.Logging;
using Tordadex.MsiEditor.Wpf.Commands;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Wpf.Notifications;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    public class ExitErrorWindowViewModel : ViewModelBase
    {
        private string title;

        private string message;

        private string supportEmailAddress;

        /// <summary>
        /// Lazily created by OpenLogFileCommand.
        /// </summary>
        private Command openLogFileCommand;

        /// <summary>
        /// Lazily created by EmailHyperlinkClickCommand; the field name differs from the property
        /// it backs.
        /// </summary>
        private Command requestHyperLinkCommand;
        public ExitErrorWindowViewModel(string title, string message)
        {
            this.title = title;
            this.message = message;
        }
        public string Title
        {
            get
            {
                return this.title;
            }

            set
            {
                this.title = value;
                OnPropertyChanged("Title");
            }
        }

        public string Message
        {
            get
            {
                return this.message;
            }

            set
            {
                this.message = value;
                OnPropertyChanged("Message");
            }
        }

        public string SupportNavigateEmailAddress
        {
            get
            {
                // Always built from the configured address, for example "mailto:" followed by it.
                // The stored field does not affect it, although the setter writes that field and
                // so changes SupportEmailAddress.
                return string.Format("{0}:{1}", "mailto", GeneralConfig.SupportEmailAddress);
            }

            set
            {
                this.supportEmailAddress = value;
                OnPropertyChanged("SupportNavigateEmailAddress");
            }
        }

        public string SupportEmailAddress
        {
            get
            {
                // A null or empty field falls back to the configured address, which is then kept
                // in the field.
                if (string.IsNullOrEmpty(this.supportEmailAddress))
                {
                    this.supportEmailAddress = GeneralConfig.SupportEmailAddress;
                }

                return this.supportEmailAddress;
            }

            set
            {
                this.supportEmailAddress = value;
                OnPropertyChanged("SupportEmailAddress");
            }
        }

        public Command OpenLogFileCommand
        {
            get { return this.openLogFileCommand ?? (this.openLogFileCommand = new Command(OpenLog)); }
        }

        public Command EmailHyperLinkClickCommand
        {
            get { return this.requestHyperLinkCommand ?? (this.requestHyperLinkCommand = new Command(EmailHyperlinkClick)); }
        }

        /// <summary>
        /// Opens the newest log file with its associated application; failure to find or start it
        /// shows a warning instead of throwing.
        /// </summary>
        public void OpenLog(object arg)
        {
            try
            {
                string lastlog = this.LastLogFilePath();
                // With no log file found the method returns quietly and shows no warning.
                if (string.IsNullOrEmpty(lastlog))
                {
                    return;
                }

                var process = new Process { StartInfo = { FileName = lastlog } };
                process.Start();
            }
            catch (Exception)
            {
                NotificationSupervisor.ShowCommonNotification(TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("MessageTitleError"), TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("LogFileCannotBeOpened"), Notifications.IconType.Warning, false);
            }
        }

        public void EmailHyperlinkClick(object arg)
        {
            if (arg == null)
            {
                return;
            }

            // The argument is cast rather than checked, so it must be the clicked Hyperlink.
            Hyperlink hyprLink = (Hyperlink)arg;
            try
            {
                // A null NavigateUri throws here inside the try, so it is logged and reported like
                // a failed start.
                if (!string.IsNullOrEmpty(hyprLink.NavigateUri.ToString()))
                {
                    // Starting the URI string, usually a mailto link, hands it to whatever the
                    // system associates with that scheme.
                    Process.Start(new ProcessStartInfo(hyprLink.NavigateUri.ToString()));
                }
            }
            catch (Exception e)
            {
                // Unlike OpenLog, this failure is written to the log before the error notification
                // is shown.
                Logger.Log(LogLevel.Error, e, e.Message);
                NotificationSupervisor.ShowCommonNotification(TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("MessageTitleError"), TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("CannotSendEmailToSupport"), Notifications.IconType.Error, false);
            }
        }

        private string LastLogFilePath()
        {
            // Directory.GetFiles throws if the configured log folder does not exist; OpenLog
            // shows that as its warning.
            string[] fullPathToLogDirectory = Directory.GetFiles(GeneralConfig.PathToLog);

            // An empty folder yields null, which OpenLog treats as nothing to open.
            if (fullPathToLogDirectory.Length == 0)
            {
                return null;
            }

            // Only entries that still exist as files are kept. If none remain, Last below throws,
            // and OpenLog turns that into its warning.
            var lastLogDirectory =
                fullPathToLogDirectory.Where(dir => File.Exists(dir)).Select(dir => new FileInfo(dir)).ToList();

            // Sorting ascending by last write time and taking the last item picks the newest. For
            // example, with two files the one written most recently is returned.
            var fileWithLatestWriteTime = lastLogDirectory.OrderBy(x => x.LastWriteTime).ToList().Last();
            return fileWithLatestWriteTime.FullName;
        }
    }
}
