namespace Tordadex.MsiEditor.Wpf.Views
{
    using System.ComponentModel;

    using Tordadex.MsiEditor.Wpf.ViewModels;

    /// <summary>
    /// Edits the summary information of the package. The caller sets Owner and the
    /// SummaryInfoEditViewModel as DataContext; OK saves through the view model, Cancel closes.
    /// </summary>
    public partial class EditSummaryInfoWindow
    {
        public EditSummaryInfoWindow()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Lets the view model hand the focus back to the owner as the window closes.
        /// </summary>
        private void WindowClosing(object sender, CancelEventArgs e)
        {
            var viewModel = this.DataContext as SummaryInfoEditViewModel;
            if (viewModel != null)
            {
                viewModel.WindowClosingCommand.Execute(this);
            }
        }
    }
}
