namespace Tordadex.MsiEditor.Wpf.Views.Tabs
{
    /// <summary>
    /// Placeholder so that MainWindowTabControl compiles; the tabs helper's view replaces it.
    /// </summary>
    public partial class PropertiesTabView
    {
        public PropertiesTabView()
        {
            this.InitializeComponent();
        }
    }
}
