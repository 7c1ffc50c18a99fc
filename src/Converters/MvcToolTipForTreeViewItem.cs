using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Tordadex.MsiEditor.Lookup.LookupMaps;
using Tordadex.MsiEditor.Wpf.Helpers;

namespace Tordadex.MsiEditor.Wpf.Converters
{
    /// <summary>
    /// Multi converter for a feature tree view
    /// </summary>
    public class MvcToolTipForTreeViewItem : IMultiValueConverter
    {
        //The left indentation for child elements
        public int Length { get; set; }

        /// <summary>
        /// The bindings are the TreeView, the item's view model and a flag that can switch tooltips
        /// off. The result is true only when the header is too wide for the tree and its tooltip
        /// has been turned on.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter,
                              System.Globalization.CultureInfo culture)
        {
            bool rootTooltipLongEnable;
            // Only a value that parses as false turns the feature off. Anything unparsable falls
            // through and is treated as enabled.
            if (bool.TryParse(values[2].ToString(), out rootTooltipLongEnable) && !rootTooltipLongEnable)
                return false;

            TreeView tree = values[0] as TreeView;
            TreeItemBase viewModel = values[1] as TreeItemBase;
            if (tree == null || viewModel == null) return false;

            #region Calculate new tooltip parameters

            ScrollBar vertScrollBar = tree.FindChild<ScrollBar>("PART_VerticalScrollBar");
            bool vertVisibility = vertScrollBar != null && vertScrollBar.Visibility == Visibility.Visible;
            // The 9 is added to the scroll bar width as extra margin when the bar is visible.
            double vertScrollBarWidth = vertVisibility ? vertScrollBar.Width + 9 : 0;

            TreeViewItem currentTreeViewItem = GetNearestEnabledContainerFromItem(tree, viewModel);

            if (currentTreeViewItem == null) return false;

            // The indent grows with depth: for example, Length 19 at Depth 2 gives 19*2+19 = 57.
            double leftPadding = new Thickness(Length * viewModel.Depth + Length, 0, 0, 0).Left;

            ContentPresenter presenter = currentTreeViewItem.FindFirstChild<ContentPresenter>();
            Border border = currentTreeViewItem.FindChild<Border>("Selection_Border");
            TextBlock textBlock = null;
            Image treeViewImage = null;

            if (presenter != null)
            {
                // For ContentPresenter we can get header as "TextBlock" control
                textBlock = presenter.FindFirstChild<TextBlock>();

                // Main image container from the HeaderTemplate
                treeViewImage = presenter.FindFirstChild<Image>();
            }

            //Hide the tooltips if elements are not found
            if (textBlock == null || treeViewImage == null)
            {
                // The border tooltip is emptied and hidden, so a stale text never shows for a
                // recycled container.
                SetToolTipForElement(border, null, Visibility.Collapsed);
                return false;
            }

            // The left indent + image + the text block size + vertical scroll bar size
            if (leftPadding + textBlock.ActualWidth + treeViewImage.ActualWidth + vertScrollBarWidth > tree.ActualWidth)
            {
                // Need new ToolTip for element
                SetToolTipForElement(border, textBlock, Visibility.Visible);
                SetToolTipForElement(textBlock, textBlock, Visibility.Visible);

                return true;
            }

            SetToolTipForElement(border, textBlock, Visibility.Collapsed);
            SetToolTipForElement(textBlock, textBlock, Visibility.Collapsed);

            return false;

            #endregion
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter,
                                    System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Figure out associated TreeViewItem
        /// </summary>
        /// <param name="tree">Tree</param>
        /// <param name="item">Associated TreeItemBase</param>
        /// <returns>Associated TreeViewItem</returns>
        private TreeViewItem GetNearestEnabledContainerFromItem(TreeView tree, TreeItemBase item)
        {
            if (item == null)
            {
                return null;
            }

            if (item.Parent == null)
            {
                return tree.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
            }

            TreeViewItem parentTreeViewItem = GetNearestEnabledContainerFromItem(tree, item.Parent);

            if (parentTreeViewItem == null)
            {
                return null;
            }

            // Parent's VM class
            TreeItemBase parent = parentTreeViewItem.Header as TreeItemBase;

            // If parent doesn't hold the item - use the parent
            if (parent != null && !parent.Children.Contains(item))
            {
                return parentTreeViewItem;
            }

            // Find TreeViewItem associated with item
            TreeViewItem childItem = parentTreeViewItem.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;

            if (childItem == null)
            {
                return null;
            }

            // If current it's disabled, search for parent item
            if (!childItem.IsEnabled)
            {
                return parentTreeViewItem;
            }

            return childItem;
        }

        /// <summary>
        /// Setting the ToolTip element parameters and visibility
        /// </summary>
        /// <param name="element">Element (Border, Image)</param>
        /// <param name="textBlock">TextBlock</param>
        private void SetToolTipForElement(FrameworkElement element, TextBlock textBlock, Visibility visibility)
        {
            //If element is not found
            if (element == null) return;

            // Only a ToolTip object already set on the element is updated; plain string tooltips
            // are left alone.
            ToolTip toolTip = element.ToolTip as ToolTip;

            if (toolTip == null) return;

            //We copy the font from the text block
            if (textBlock != null)
            {
                toolTip.FontSize = textBlock.FontSize;
                toolTip.FontFamily = textBlock.FontFamily;

            }
            // With no text block the tooltip is always hidden and emptied, whatever visibility was
            // asked for.
            toolTip.Visibility = textBlock == null ? Visibility.Collapsed : visibility;
            toolTip.Content = textBlock == null ? string.Empty : textBlock.Text;
        }
    }
}
