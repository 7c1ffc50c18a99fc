namespace Tordadex.MsiEditor.Wpf.Views
{
    using Tordadex.MsiEditor.Wpf.ViewModels;

    /// <summary>
    /// The references of the selected row. The view builds its own view model, which
    /// MvcCreateViewModelForRowReference refreshes for each selected row.
    /// </summary>
    public partial class RowReferencesView
    {
        public RowReferencesView()
        {
            this.InitializeComponent();
            this.DataContext = new RowReferencesViewModel();
        }
    }
}
