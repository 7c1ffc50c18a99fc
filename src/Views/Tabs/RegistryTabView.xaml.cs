namespace Tordadex.MsiEditor.Wpf.Views.Tabs
{
    /// <summary>
    /// Placeholder so that MainWindowTabControl compiles; the tabs helper's view replaces it.
    /// </summary>
    public partial class RegistryTabView
    {
        public RegistryTabView()
        {
            this.InitializeComponent();
        }
    }
}
