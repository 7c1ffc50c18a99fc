using System.Windows;

namespace Tordadex.MsiEditor.Wpf.Notifications.NViews
{
    /// <summary>
    /// Places windows on the screen.
    /// </summary>
    public static class ScreenAdapter
    {
        /// <summary>
        /// Centres the window, whose Owner the caller has set to <paramref name="owner"/>, over the
        /// owner; without a visible owner the window is centred on the screen.
        /// </summary>
        public static void SetPositionWindowCenter(Window owner, Window window)
        {
            bool visible = owner != null && owner.IsVisible && owner.WindowState != WindowState.Minimized;
            window.WindowStartupLocation = visible ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        }
    }
}
