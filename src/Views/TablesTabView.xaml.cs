namespace Tordadex.MsiEditor.Wpf.Views
{
    /// <summary>
    /// The tables tab: the list of the package's tables and the grid of the selected one. Its
    /// DataContext is the package's TablesTabViewModel; cells find their table name through it.
    /// </summary>
    public partial class TablesTabView
    {
        public TablesTabView()
        {
            this.InitializeComponent();
        }
    }
}
