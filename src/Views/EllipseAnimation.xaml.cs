/*
 * Shows a busy animation in its own window. The FaderStoryboard resource starts whenever the
 * window becomes visible and stops when it is hidden. The window stays topmost while it has focus.
 * When it loses focus, it checks the main window passed to its constructor and that window's owned
 * windows. If none of them is active, it drops Topmost so it stops covering other applications;
 * otherwise it takes focus back.
 */
namespace Tordadex.MsiEditor.Wpf.Views {
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Ink;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;

    public partial class EllipseAnimation : System.Windows.Window {
        
        private Window mainWindow;

        public EllipseAnimation() {
            this.InitializeComponent();
            this.IsVisibleChanged += new System.Windows.DependencyPropertyChangedEventHandler(this.EllipseAnimationIsVisibleChanged);
        }

        public EllipseAnimation(Window main)
            : this() {
            this.mainWindow = main;
        }

        public Window Main {
            get { return this.mainWindow; }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
            base.OnClosing(e);

            if (this.Owner != null)
                this.Owner.Focus();
        }

        private void EllipseAnimationIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
            // FindResource throws if the storyboard resource is missing, and this lookup runs on
            // every visibility change.
            var sb = ((System.Windows.Media.Animation.Storyboard)(this.FindResource("FaderStoryboard")));

            if (this.Visibility == Visibility.Visible)
                sb.Begin();
            else
                sb.Stop();
        }

        private void EllipseAnimationWindow_LostFocus(object sender, RoutedEventArgs e) {
            // With no main window there is nothing to check, so Topmost is left as it is.
            if (this.Main == null)
                return;

            var windowActive = false;

            foreach (var item in this.Main.OwnedWindows) {
                if (((Window)item).IsActive)
                    windowActive = true;
            }

            if (windowActive == false)
                windowActive = this.Main.IsActive;

            if (windowActive == false)
                Topmost = false;   
            else {
                this.Focus();
            }
        }

        private void EllipseAnimationWindow_GotFocus(object sender, RoutedEventArgs e) {
            Topmost = true;
        }
    }
}
