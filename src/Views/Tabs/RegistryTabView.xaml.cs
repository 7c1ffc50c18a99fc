namespace Tordadex.MsiEditor.Wpf.Views.Tabs
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    using Tordadex.MsiEditor.Lookup.LookupMaps;
    using Tordadex.MsiEditor.Wpf.Configuration;
    using Tordadex.MsiEditor.Wpf.Controls;
    using Tordadex.MsiEditor.Wpf.Helpers;
    using Tordadex.MsiEditor.Wpf.ViewModels;

    /// <summary>
    /// The Registry tab: the key tree of the package and the values of the selected key.
    /// </summary>
    public partial class RegistryTabView
    {
        public RegistryTabView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Opens the dialog that adds a value under the selected key; it needs a writable package
        /// and a selected key.
        /// </summary>
        private void NewValue_Click(object sender, RoutedEventArgs e)
        {
            var msiViewModel = this.DataContext as MsiViewModel;
            if (msiViewModel == null || msiViewModel.IsReadOnly || msiViewModel.SelectedRegistryInTree == null)
            {
                return;
            }

            var window = new CreateRegValueWindow
            {
                Owner = GeneralConfig.MainWindow,
                DataContext = new CreateRegValueViewModel(msiViewModel)
            };
            window.ShowDialog();
        }

        /// <summary>
        /// Same rename commit as the other trees: Return or Tab leaves edit mode and keeps the
        /// text only when it passes validation.
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            var contact = sender as ContentControl;
            if (contact == null)
            {
                return;
            }

            var item = contact.DataContext as TreeItemBase;
            if (item == null || !item.IsInEdit)
            {
                return;
            }

            var validationControl = Helper.FindFirstChild<CustomValidationControl>(contact);
            if (e.Key == Key.Return || e.Key == Key.Tab)
            {
                item.IsInEdit = false;
                if (!validationControl.HasError)
                {
                    item.EditedName = validationControl.MainText;
                }

                // Refreshes the shown name whether or not the edit was accepted.
                item.OnPropertyChanged("Name");
            }
        }

        /// <summary>
        /// The edit box appears when a key enters rename mode; its text box takes the focus so
        /// the name can be typed at once.
        /// </summary>
        private void EditBox_Loaded(object sender, RoutedEventArgs e)
        {
            var textBox = Helper.FindFirstChild<TextBox>((DependencyObject)sender);
            if (textBox != null)
            {
                textBox.Focus();
                textBox.SelectAll();
            }
        }
    }
}
