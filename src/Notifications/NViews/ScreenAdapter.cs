using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Tordadex.MsiEditor.Wpf.Notifications.NViews
{
    /// <summary>
    /// Places windows on the screen.
    /// </summary>
    public static class ScreenAdapter
    {
        /// <summary>
        /// Centres the window over the owner before it is shown. A maximized owner is measured by
        /// the working area of its screen, since its Left and Top then still hold the restored
        /// position. Without a visible owner the window is centred on the screen. A window that
        /// sizes to its content is placed again once it is loaded and its size is known.
        /// </summary>
        public static void SetPositionWindowCenter(Window owner, Window window)
        {
            if (owner == null || !owner.IsVisible || owner.WindowState == WindowState.Minimized)
            {
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                return;
            }

            Rect area = GetOwnerArea(owner);
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            PlaceCenter(area, window, window.Width, window.Height);

            RoutedEventHandler loaded = null;
            loaded = (sender, e) =>
            {
                window.Loaded -= loaded;
                PlaceCenter(area, window, window.ActualWidth, window.ActualHeight);
            };
            window.Loaded += loaded;
        }

        private static Rect GetOwnerArea(Window owner)
        {
            if (owner.WindowState != WindowState.Maximized)
            {
                return new Rect(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight);
            }

            // The screen's working area is in device pixels; the window is placed in device
            // independent units.
            System.Drawing.Rectangle workingArea = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(owner).Handle).WorkingArea;
            var area = new Rect(workingArea.Left, workingArea.Top, workingArea.Width, workingArea.Height);
            PresentationSource source = PresentationSource.FromVisual(owner);
            if (source != null && source.CompositionTarget != null)
            {
                Matrix fromDevice = source.CompositionTarget.TransformFromDevice;
                area.Transform(fromDevice);
            }

            return area;
        }

        private static void PlaceCenter(Rect area, Window window, double width, double height)
        {
            if (double.IsNaN(width) || double.IsNaN(height))
            {
                return;
            }

            window.Left = area.Left + Math.Max(0, (area.Width - width) / 2);
            window.Top = area.Top + Math.Max(0, (area.Height - height) / 2);
        }
    }
}
