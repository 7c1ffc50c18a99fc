namespace Tordadex.MsiEditor.Wpf.Views
{
    using System;

    using Tordadex.MsiEditor.Wpf.ViewModels;

    /// <summary>
    /// The options dialog: interface language and automatic saving of the operation history.
    /// It makes its own view model and closes when the view model raises WindowClose.
    /// </summary>
    public partial class OptionsDialog
    {
        public OptionsDialog()
        {
            this.InitializeComponent();
            var viewModel = new OptionsDialogViewModel();
            viewModel.WindowClose += this.ViewModelWindowClose;
            this.DataContext = viewModel;
        }

        private void ViewModelWindowClose(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
