/*
 * Attached properties that return keyboard focus to a tree item when an element leaves edit mode.
 * TreeViewItem names the item to focus, and changes to IsInEdit trigger the check. When IsInEdit
 * switches from true to false, Focus is called on that item.
 */
using System.Windows;
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.Converters
{
    /// <summary>
    /// Прикрепленное свойство, возвращающее фокус элементу дерева
    /// по окончании режима редактирования.
    /// </summary>
    public class FocusSelectedTreeItemOnEndEditAttached
    {
        /// <summary>
        /// Элемент дерева, которому возвращается фокус по окончании редактирования.
        /// </summary>
        public static readonly DependencyProperty TreeViewItemProperty =
            DependencyProperty.RegisterAttached("TreeViewItem", typeof(object),
            typeof(FocusSelectedTreeItemOnEndEditAttached));

        /// <summary>
        /// IsInEdit defaults to false, so the first switch to true focuses nothing; every change
        /// runs OnIsInEditChanged.
        /// </summary>
        public static readonly DependencyProperty IsInEditProperty =
                    DependencyProperty.RegisterAttached("IsInEdit", typeof(bool), typeof(FocusSelectedTreeItemOnEndEditAttached), new PropertyMetadata(OnIsInEditChanged));

        public static bool GetIsInEdit(DependencyObject obj)
        {
            return ((bool)(obj.GetValue(IsInEditProperty)));
        }

        public static void SetIsInEdit(DependencyObject obj, bool value)
        {
            obj.SetValue(IsInEditProperty, value);
        }

        public static object GetTreeViewItem(DependencyObject obj)
        {
            return (obj.GetValue(TreeViewItemProperty));
        }

        public static void SetTreeViewItem(DependencyObject obj, object value)
        {
            obj.SetValue(TreeViewItemProperty, value);
        }

        private static void OnIsInEditChanged(
            DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            // Only the true-to-false transition acts, because OldValue true means editing has just
            // ended. The attached TreeViewItem value must be an actual TreeViewItem control,
            // otherwise nothing is focused.
            var oldValue = (bool)dependencyPropertyChangedEventArgs.OldValue;
            var treeViewItem = GetTreeViewItem(dependencyObject) as TreeViewItem;
            if (treeViewItem != null)
            {
                if (oldValue)
                {
                    treeViewItem.Focus();
                }
            }
        }
    }
}
