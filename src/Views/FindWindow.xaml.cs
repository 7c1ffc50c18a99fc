/*
 * Code-behind for the find window, which keeps the on-screen selection and the FindViewModel taken
 * from DataContext in step. The combo box handlers fall back to the first entry when a selection
 * is lost. Text and check box changes make the view model reset or recompute its state. F3 runs a
 * search. Closing only hides the window and tells the view model it is no longer showing.
 */
namespace Tordadex.MsiEditor.Wpf.Views
{
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    using Tordadex.MsiEditor.Wpf.ViewModels;

    /// <summary>
    /// Interaction logic for FindWindow.xaml
    /// </summary>
    public partial class FindWindow
    {
        public FindWindow()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// A null SelectedItem with items present, such as after the item list is replaced, is
        /// reset to index 0; an empty list leaves the selection unset.
        /// </summary>
        private void ComboBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var viewModel = this.DataContext as FindViewModel;
            if (viewModel != null && this.comboBoxTables.SelectedItem != null)
            {
                return;
            }

            if (viewModel != null && this.comboBoxTables.Items.Count > 0)
            {
                viewModel.SelectionIndexTable = 0;
            }
        }

        /// <summary>
        /// Same fallback as for the tables box, applied to the column list.
        /// </summary>
        private void ComboBoxColumnsSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var viewModel = this.DataContext as FindViewModel;
            if (viewModel != null && this.comboBoxColumns.SelectedItem != null)
            {
                return;
            }

            if (viewModel != null && this.comboBoxColumns.Items.Count > 0)
            {
                viewModel.SelectionIndexColumn = 0;
            }
        }

        /// <summary>
        /// Runs on every edit of the search text, so any Find after the edit starts from reset
        /// search values.
        /// </summary>
        private void TextBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            var viewModel = this.DataContext as FindViewModel;
            if (viewModel != null)
            {
                viewModel.ResetSearchValues();
            }
        }

        private void ContextUpdateSizeEvent(bool isCollapsedStatus)
        {
        }

        /// <summary>
        /// Cancelling the close and collapsing the window keeps this instance alive so it can be
        /// shown again with its state.
        /// </summary>
        private void WindowClosing(object sender, CancelEventArgs e)
        {
            this.Visibility = System.Windows.Visibility.Collapsed;
            e.Cancel = true;

            var viewModel = this.DataContext as FindViewModel;
            if (viewModel != null)
            {
                // Clearing this flag also turns off the F3 shortcut in WindowKeyDown until the
                // window is shown again.
                viewModel.IsWindowShowing = false;
            }

            if (this.Owner != null)
            {
                this.Owner.Focus();
            }
        }

        private void CheckBoxChecked(object sender, RoutedEventArgs e)
        {
            var viewModel = this.DataContext as FindViewModel;
            // A reset happens only when both a table and a column are selected; otherwise the
            // check box change is ignored here.
            if (viewModel == null || this.comboBoxTables.SelectedItem == null)
            {
                return;
            }

            var col = this.comboBoxColumns.SelectedItem as ViewModels.Column;
            if (col == null)
            {
                return;
            }

            viewModel.ResetSearchValues();
        }

        /// <summary>
        /// Fires on both show and hide; moving focus to the search box lets the user type at once
        /// after the window appears.
        /// </summary>
        private void WindowIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            this.FindTextBox.Focus();
        }

        private void WindowKeyDown(object sender, KeyEventArgs e)
        {
            // Only Shift on its own is excluded, so F3 and, for example, Ctrl+F3 both reach Find.
            if (e.Key == Key.F3 && Keyboard.Modifiers != ModifierKeys.Shift)
            {
                var context = this.DataContext as FindViewModel;
                if (context != null && context.IsWindowShowing)
                {
                    context.Find();
                }
            }
        }

        public void UpdateEvents()
        {
            var context = this.DataContext as FindViewModel;
            if (context != null)
            {
                context.UpdateSizeEvent += this.ContextUpdateSizeEvent;
            }
        }

        /// <summary>
        /// The view model recomputes its replace state on every text change in this box.
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var datacontext = this.DataContext as FindViewModel;
            if (datacontext != null)
            {
                datacontext.UpdateReplaceState();
            }
        }
    }
}
