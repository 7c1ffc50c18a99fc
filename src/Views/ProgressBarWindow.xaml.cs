namespace Tordadex.MsiEditor.Wpf.Views
{
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Input;

    using Tordadex.MsiEditor.Wpf.ViewModels;

    /// <summary>
    /// The modal progress window of a long operation. The window closes itself when its view
    /// model raises CloseWindowEvent; closing it by hand first cancels the operation.
    /// </summary>
    public partial class ProgressBarWindow
    {
        /// <summary>
        /// Set once the window is closed, so a later CloseWindowEvent does not close it again.
        /// </summary>
        private bool isClosed;

        /// <summary>
        /// Set when the view model asked for the close, so that close is not taken as a cancel.
        /// </summary>
        private bool isClosedByViewModel;

        private ICommand cancelCommand;

        /// <summary>
        /// Shows the applying of a transform; the transform starts once the window is loaded.
        /// </summary>
        public ProgressBarWindow(ProgressBarViewModel viewModel)
            : this(viewModel, viewModel.CancelCommand)
        {
            viewModel.CloseWindowEvent += this.ViewModelCloseWindow;
            this.Loaded += (sender, e) => viewModel.ApplyTransform();
        }

        /// <summary>
        /// Shows an import of registry values; the caller starts the operation.
        /// </summary>
        public ProgressBarWindow(ImportProgressBarViewModel viewModel)
            : this(viewModel, viewModel.CancelCommand)
        {
            viewModel.CloseWindowEvent += this.ViewModelCloseWindow;
        }

        private ProgressBarWindow(object viewModel, ICommand cancelCommand)
        {
            this.InitializeComponent();
            this.DataContext = viewModel;
            this.cancelCommand = cancelCommand;
            this.Closed += (sender, e) => this.isClosed = true;
        }

        private void ViewModelCloseWindow()
        {
            if (this.isClosed)
            {
                return;
            }

            this.isClosedByViewModel = true;
            this.Close();
        }

        /// <summary>
        /// A close from the title bar cancels the running operation; the Cancel button only cancels,
        /// and the view model closes the window once the operation has stopped.
        /// </summary>
        private void WindowClosing(object sender, CancelEventArgs e)
        {
            if (!this.isClosedByViewModel)
            {
                this.cancelCommand.Execute(null);
            }
        }
    }
}
