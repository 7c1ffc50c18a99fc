/*
 * Code-behind for a user control that creates its own ComponentParametersViewModel as its
 * DataContext right after loading its XAML, so each instance binds to a fresh view model.
 */
namespace Tordadex.MsiEditor.Wpf.Views {
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Ink;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;

    public partial class ComponentParametersView : System.Windows.Controls.UserControl {

        public ComponentParametersView() {
            this.InitializeComponent();
            this.DataContext = new Wpf.ViewModels.ComponentParametersViewModel();
        }
    }
}
