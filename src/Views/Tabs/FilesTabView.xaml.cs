/*
 * Code-behind for the files tree tab, handling inline renaming of tree items. In edit mode, Return
 * or Tab leaves edit mode, stores the text only if validation passed, and raises a Name change. A
 * newly loaded edit box gets the focus with its text selected.
 */
namespace Tordadex.MsiEditor.Wpf.Views.Tabs
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    using Tordadex.MsiEditor.Lookup.LookupMaps;
    using Tordadex.MsiEditor.Wpf.Controls;
    using Tordadex.MsiEditor.Wpf.Helpers;

    /// <summary>
    /// Interaction logic for FilesTabView.xaml
    /// </summary>
    public partial class FilesTabView
    {
        public FilesTabView()
        {
            this.InitializeComponent();
        }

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
            // Other keys pass through to the text box.
            if (e.Key == Key.Return || e.Key == Key.Tab)
            {
                item.IsInEdit = false;
                // A validation error leaves the edited name unchanged.
                if (!validationControl.HasError)
                {
                    item.EditedName = validationControl.MainText;
                }
                // The Name change notification refreshes the display whether or not the text was
                // accepted.
                item.OnPropertyChanged("Name");
            }
        }

        /// <summary>
        /// The edit box appears when an item enters rename mode; its text box takes the focus so
        /// the name can be typed at once.
        /// </summary>
        private void EditBox_Loaded(object sender, RoutedEventArgs e)
        {
            var textBox = Helper.FindFirstChild<TextBox>((DependencyObject)sender);
            if (textBox != null)
            {
                textBox.Focus();
                // Selecting the whole text lets typing replace the current name.
                textBox.SelectAll();
            }
        }
    }
}
