namespace Tordadex.MsiEditor.Wpf.Views.Tabs
{
    /// <summary>
    /// Interaction logic for ApplicationTabView.xaml
    /// </summary>
    public partial class ApplicationTabView
    {
        public ApplicationTabView()
        {
            // Builds the controls declared in the XAML; fields like txtTitle stay null until this
            // runs.
            this.InitializeComponent();
        }
    }
}
