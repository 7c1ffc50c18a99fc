/*
 * Shows the application's pop-up windows through static entry points: non-modal notification
 * windows, the modal license form, and a please-wait indicator. Static fields keep the last
 * notification window, the current wait window and the threaded wait's ProgressManager, so calls
 * share state across the whole application. The threaded wait ends only after
 * HidePleaseWaitModalWindow has cleared IsWindowVisible.
 */
using System.Linq;
using System;

using System.Windows;
using System.Windows.Threading;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Wpf.Notifications.NModels;
using Tordadex.MsiEditor.Wpf.Notifications.NViews;
using Tordadex.MsiEditor.Wpf.Views;

namespace Tordadex.MsiEditor.Wpf.Notifications
{
    public class NotificationSupervisor
    {
        static private CommonMessaging commonNotification;
        static private EllipseAnimation currentWindow;
        static private bool IsWindowVisible = false;
        static private bool isInThread = false;
        static private ProgressManager pm;

        //  show common notification window
        public static void ShowCommonNotification(string title, string message, IconType type, bool showLink = false)
        {
            GetValue(title, message, type, null, showLink);
        }

        //  show common notification window
        public static void ShowCommonNotification(string title, string message, IconType type, UIElement control)
        {
            GetValue(title, message, type, control, false);
        }

        // show license modal window
        public static void ShowLicenseNotificationWindow(string title, string evaluationOption = null)
        {
            // If a window with the requested title is already open, the form is treated as already
            // showing and nothing new is opened.
            var window = Application.Current.Windows.Cast<Window>().FirstOrDefault(w => w.Title == title);

            if (window != null)
            {
                return;
            }

            // evaluationOption selects the LicenseForm constructor. ShowDialog blocks until the
            // form is closed.
            var form = evaluationOption != null ? new LicenseForm(evaluationOption) : new LicenseForm();
            form.Owner = Wpf.Configuration.GeneralConfig.MainWindow;
            form.ShowDialog();
        }

        // show Please Wait window
        public static void ShowPleaseWaitModalWindow(bool inThread = false)
        {
            // Threaded path: ProgressManager shows the indicator, and a DispatcherTimer checks
            // every 100 ms until it can end the wait.
            if (inThread)
            {
                pm = new ProgressManager();
                pm.BeginWaiting();
                var timer = new DispatcherTimer(DispatcherPriority.Normal);
                timer.Tick += TimerTick;
                timer.Interval = new TimeSpan(0, 0, 0, 0, 100);
                timer.Start();
                return;
            }
            
            
            // Non-threaded path: a modal animation is centred over the main window. ShowDialog
            // blocks here, so HidePleaseWaitModalWindow has to be called by code that runs while
            // the dialog is open.
            EllipseAnimation current = new EllipseAnimation();
            current.Owner = Wpf.Configuration.GeneralConfig.MainWindow;

            ScreenAdapter.SetPositionWindowCenter(Wpf.Configuration.GeneralConfig.MainWindow, current);

            currentWindow = current;
            current.ShowDialog();            
        }

        /// <summary>
        /// The timer stops only after EndWaiting has run. While IsWindowVisible is true or there is
        /// no ProgressManager, it keeps ticking.
        /// </summary>
        static void TimerTick(object sender, EventArgs e)
        {
            var dispatcherTimer = sender as DispatcherTimer;
            if (dispatcherTimer == null)
            {
                return;
            }

            if (IsWindowVisible)
            {
                return;
            }

            if (pm == null)
            {
                return;
            }

            pm.EndWaiting();
            
            dispatcherTimer.Stop();
        }

        // hide that wait window
        public static void HidePleaseWaitModalWindow()
        {
            // Closes the modal window from the non-threaded path. Clearing IsWindowVisible lets
            // the threaded path's timer end its wait on the next tick.
            if (currentWindow != null && !isInThread)
            {
                currentWindow.Close();
                currentWindow = null;
            }
            IsWindowVisible = false;
        }

        /// <summary>
        /// Null or empty title and message are replaced with empty strings so the comparisons can
        /// call Equals. If the last window is still showing the same title, message and type, the
        /// call returns without opening a duplicate. Otherwise a new window with a fresh model
        /// replaces the stored reference and is shown without blocking.
        /// </summary>
        static void GetValue(string title, string message, IconType type, UIElement control, bool showLink = false)
        {
            if (string.IsNullOrEmpty(title))
            {
                title = string.Empty;
            }

            if (string.IsNullOrEmpty(message))
            {
                message = string.Empty;
            }

            if (commonNotification != null)
            {
                var model = commonNotification.DataContext as CommonMessagingModel;
                if (model != null && model.IsWindowShowing == true)
                {
                    if (title.Equals(model.Title) && message.Equals(model.Message) && type == model.MessageType)
                    {
                        return;
                    }
                    model.Message = message;
                    model.MessageType = type;
                    model.Title = title;
                    commonNotification.ResetTimeShowing();
                }                
            }

            // The optional control is passed to CommonMessaging's constructor.
            commonNotification = control != null ? new CommonMessaging(control) : new CommonMessaging();
            commonNotification.Owner = GeneralConfig.MainWindow;

            var newModel = new CommonMessagingModel();
            commonNotification.DataContext = newModel;

            newModel.IsLinkShow = showLink;
            newModel.Message = message;
            newModel.MessageType = type;
            newModel.Title = title;

            commonNotification.Show();
        }
    }
}
