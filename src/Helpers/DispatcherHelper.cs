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
        /// <summary>
        /// On the UI thread the action runs at once; from another thread it is queued on the
        /// dispatcher of the running application and this returns without waiting. With no
        /// application at all it runs at once on the calling thread.
        /// </summary>
        public static void CheckBeginInvokeOnUI(Action action)
        {
            Dispatcher dispatcher = Application.Current == null ? null : Application.Current.Dispatcher;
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
