using System;
using System.Windows;
using System.Windows.Threading;

namespace Tordadex.MsiEditor.Wpf.Helpers
{
    /// <summary>
    /// Runs work on the UI thread from any thread.
    /// </summary>
    public static class DispatcherHelper
    {
        private static Dispatcher uiDispatcher;

        /// <summary>
        /// Gets or sets the dispatcher of the UI thread. The start may set it; until then the
        /// dispatcher of the running application is used.
        /// </summary>
        public static Dispatcher UIDispatcher
        {
            get
            {
                if (uiDispatcher == null && Application.Current != null)
                {
                    return Application.Current.Dispatcher;
                }

                return uiDispatcher;
            }

            set
            {
                uiDispatcher = value;
            }
        }

        /// <summary>
        /// On the UI thread the action runs at once; from another thread it is queued on the UI
        /// dispatcher and this returns without waiting. With no UI dispatcher at all it runs at
        /// once on the calling thread.
        /// </summary>
        public static void CheckBeginInvokeOnUI(Action action)
        {
            Dispatcher dispatcher = UIDispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
            }
        }
    }
}
