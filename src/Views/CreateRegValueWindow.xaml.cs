/*
 * Window code-behind whose only logic beyond loading its XAML is closing itself from the cancel
 * button's click handler, without touching any data context or setting a dialog result.
 */
namespace Tordadex.MsiEditor.Wpf.Views {
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Ink;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    using Tordadex.MsiEditor.Wpf.Controls;

    public partial class CreateRegValueWindow : System.Windows.Window {

        public CreateRegValueWindow() {
            this.InitializeComponent();
        }

        private void BtnCancel_OnClick(object sender, RoutedEventArgs e) {
            this.Close();
        }
    }
}
