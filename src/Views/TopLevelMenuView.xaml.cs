namespace Tordadex.MsiEditor.Wpf.Views
{
    /// <summary>
    /// Interaction logic for TopLevelMenuView.xaml
    /// </summary>
    public partial class TopLevelMenuView
    {
        public TopLevelMenuView()
        {
            // Loads the menu XAML; named items like miOpenFile are null before this call.
            this.InitializeComponent();
        }
    }
}
