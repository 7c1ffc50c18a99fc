using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Tordadex.MsiEditor.Wpf.Helpers
{
    /// <summary>
    /// Helpers for the views: searches of the visual tree and style copies.
    /// </summary>
    public static partial class Helper
    {
        /// <summary>
        /// Returns the nearest descendant of type T in the visual tree, searching level by level,
        /// or null. The parent itself is not considered.
        /// </summary>
        public static T FindFirstChild<T>(this DependencyObject parent) where T : DependencyObject
        {
            return FindDescendant<T>(parent, null);
        }

        /// <summary>
        /// Returns the nearest descendant of type T whose Name is childName, or null.
        /// </summary>
        public static T FindChild<T>(this DependencyObject parent, string childName) where T : DependencyObject
        {
            return FindDescendant<T>(parent, childName);
        }

        /// <summary>
        /// Returns a new style based on the source, so setters added to it override the source's
        /// while the source, which may be sealed and shared, stays unchanged.
        /// </summary>
        public static Style CopyWpfStyle(Style source)
        {
            return new Style(source.TargetType, source);
        }

        private static T FindDescendant<T>(DependencyObject parent, string childName) where T : DependencyObject
        {
            var pending = new Queue<DependencyObject>();
            pending.Enqueue(parent);
            while (pending.Count > 0)
            {
                DependencyObject current = pending.Dequeue();
                int count = VisualTreeHelper.GetChildrenCount(current);
                for (int i = 0; i < count; i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(current, i);
                    var match = child as T;
                    if (match != null && (childName == null || (child is FrameworkElement && ((FrameworkElement)child).Name == childName)))
                    {
                        return match;
                    }

                    pending.Enqueue(child);
                }
            }

            return null;
        }
    }
}
