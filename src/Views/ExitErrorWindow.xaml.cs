/*
 * Window code-behind that displays an ExitErrorWindowViewModel supplied by the caller. The view
 * model is set as the DataContext only after the XAML loads, and the window closes from a single
 * button's click handler.
 */
namespace Tordadex.MsiEditor.Wpf.Views {
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Ink;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;

    public partial class ExitErrorWindow : System.Windows.Window {

        public ExitErrorWindow(Wpf.ViewModels.ExitErrorWindowViewModel context) {
            this.InitializeComponent();
            this.DataContext = context;
        }

        private void button1_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }
    }
}
