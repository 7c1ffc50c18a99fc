using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    /// <summary>
    /// A tree view that selects the item under the mouse on a right click, so a context menu
    /// acts on the item that was clicked.
    /// </summary>
    public class RightClickTreeView : TreeView
    {
        protected override void OnPreviewMouseRightButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseRightButtonDown(e);

            // The click lands on an element inside the item's template; the nearest enclosing
            // TreeViewItem is the item that was clicked.
            var element = e.OriginalSource as DependencyObject;
            while (element != null && !(element is TreeViewItem))
            {
                element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            }

            var item = element as TreeViewItem;
            if (item != null)
            {
                item.IsSelected = true;
                item.Focus();
            }
        }
    }
}
