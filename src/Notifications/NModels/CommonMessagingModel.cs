/*
 * View model for a notification window. Title, message and icon type raise PropertyChanged when
 * set. Two flags are set by the owner without notifications, and a command handles the download
 * link. Clicking the link raises RequestClose and then opens the configured download address.
 */
using System.Diagnostics;

using Tordadex.MsiEditor.Wpf.Commands;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Wpf.ViewModels;

namespace Tordadex.MsiEditor.Wpf.Notifications.NModels
{
    public class CommonMessagingModel : ViewModelBase
    {
        #region Fields
        private string title;
        private string mainMessage;
        private IconType messageType;
        private Command hyperlinkClickCommand;    // click on link command
        #endregion

        #region Propertiess
        public string Title
        {
            get
            {
                return title;
            }

            set
            {
                title = value;
                OnPropertyChanged("Title");
            }
        }

        public IconType MessageType
        {
            get
            {
                return messageType;
            }

            set
            {
                messageType = value;
                OnPropertyChanged("MessageType");
            }
        }

        public string Message
        {
            get
            {
                return mainMessage;
            }

            set
            {
                mainMessage = value;
                OnPropertyChanged("Message");
            }
        }

        /// <summary>
        /// Has no change notification. NotificationSupervisor reads it to decide whether a window
        /// that is already open shows the same content.
        /// </summary>
        public bool IsWindowShowing
        {
            get;
            set;
        }

        public Command HyperlinkClickCommand
        {
            get
            {
                if (hyperlinkClickCommand == null)
                {
                    // Created on first read and then reused for later reads.
                    hyperlinkClickCommand = new Command(HyperlinkClick);
                }

                return hyperlinkClickCommand;
            }
        }

        public bool IsLinkShow
        {
            get;
            set;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Does nothing when no download URL is configured. The close request is raised first, and
        /// then Process.Start passes the URL to the shell.
        /// </summary>
        private void HyperlinkClick(object param)
        {
            if (!string.IsNullOrEmpty(GeneralConfig.DownloadProductUrl))
            {
                RaiseRequestClose(this, null);
                Process.Start(GeneralConfig.DownloadProductUrl);
            }
        }
        #endregion
    }
}
