/*
 * Re-raises clicks from the view's menu items as the view's own Click event, so a host can
 * subscribe to one event on the view instead of to each menu item.
 */
namespace Tordadex.MsiEditor.Wpf.Views
{
    using System.Windows;
    using System.Windows.Controls;

    using Tordadex.MsiEditor.Lookup;

    /// <summary>
    /// Interaction logic for FiltersView.xaml
    /// </summary>
    public partial class FiltersView
    {
        public delegate void ClickEventHandler(object sender, RoutedEventArgs e);

        public event ClickEventHandler Click;

        public FiltersView()
        {
            this.InitializeComponent();
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            this.OnClickEvent(e);
        }

        private void OnClickEvent(RoutedEventArgs e)
        {
            if (this.Click != null)
            {
                // The sender becomes this view rather than the menu item that was clicked; the
                // original routed arguments are passed on unchanged.
                this.Click(this, e);
            }
        }
    }
}
