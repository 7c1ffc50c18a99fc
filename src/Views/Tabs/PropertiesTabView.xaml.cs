namespace Tordadex.MsiEditor.Wpf.Views.Tabs
{
    /// <summary>
    /// The Properties tab: the Property table of the package with its public/private filter.
    /// </summary>
    public partial class PropertiesTabView
    {
        public PropertiesTabView()
        {
            this.InitializeComponent();
        }
    }
}
