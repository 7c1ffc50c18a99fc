namespace Tordadex.MsiEditor.Wpf.Views
{
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Input;

    using Tordadex.MsiEditor.Wpf.ViewModels;

    /// <summary>
    /// The modeless operation history window. It is made once and only hidden when closed, so
    /// that it can be shown again for the next package.
    /// </summary>
    public partial class OperationsHistory
    {
        public OperationsHistory()
        {
            this.InitializeComponent();
        }

        private void OperationListMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var viewModel = this.DataContext as OperationHistoryViewModel;
            if (viewModel != null)
            {
                viewModel.JumpToSelected(viewModel.Current);
            }
        }

        /// <summary>
        /// The arrow keys move the selection without a mouse click, so the package follows here.
        /// </summary>
        private void OperationListKeyUp(object sender, KeyEventArgs e)
        {
            var viewModel = this.DataContext as OperationHistoryViewModel;
            if (viewModel != null && (e.Key == Key.Up || e.Key == Key.Down))
            {
                viewModel.JumpToSelected(viewModel.Current);
            }
        }

        private void PointersMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var viewModel = this.DataContext as OperationHistoryViewModel;
            if (viewModel != null)
            {
                viewModel.JumpToSelected(viewModel.CurrentPointer);
            }
        }

        /// <summary>
        /// The window is hidden instead of closed, and the focus goes back to the owner.
        /// </summary>
        private void WindowClosing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            this.Visibility = Visibility.Collapsed;

            var viewModel = this.DataContext as OperationHistoryViewModel;
            if (viewModel != null)
            {
                viewModel.IsWindowShowing = false;
            }

            if (this.Owner != null)
            {
                this.Owner.Focus();
            }
        }
    }
}
