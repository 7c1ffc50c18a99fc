/*
 * Code-behind for the feature tree tab, handling scrolling, focus and inline renaming of tree
 * items. Selecting an item scrolls it into view and focuses it. When an item is in edit mode,
 * Return or Tab ends the edit and copies the validated text into the item's edited name. When the
 * edit box loads, its text gets the focus with all of it selected.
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
    /// Interaction logic for FeatureTabView.xaml
    /// </summary>
    public partial class FeatureTabView
    {
        public FeatureTabView()
        {
            this.InitializeComponent();
        }

        private void OnTreeViewItemSelected(object sender, RoutedEventArgs e)
        {
            var treeViewItem = sender as TreeViewItem;
            if (treeViewItem != null)
            {
                treeViewItem.BringIntoView();
                // Marking the routed Selected event handled stops it from bubbling on to outer
                // handlers once this item has been scrolled into view.
                e.Handled = true;
                treeViewItem.Focus();
            }
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            var contact = sender as ContentControl;
            if (contact == null)
            {
                return;
            }

            var item = contact.DataContext as TreeItemBase;
            // Key presses are ignored unless the item under the box is in rename mode.
            if (item == null || !item.IsInEdit)
            {
                return;
            }

            var validationControl = Helper.FindFirstChild<CustomValidationControl>(contact);
            // Other keys fall through to the text box for normal typing.
            if (e.Key == Key.Return || e.Key == Key.Tab)
            {
                item.IsInEdit = false;
                // Text that fails validation is dropped, so the item keeps its earlier edited
                // name.
                if (!validationControl.HasError)
                {
                    item.EditedName = validationControl.MainText;
                }
                // Raising a Name change makes bindings re-read the displayed name after edit mode
                // ends, whether or not the new text was accepted.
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
                // Selecting all the text means the first keystroke replaces the whole current
                // name.
                textBox.SelectAll();
            }
        }
    }
}
