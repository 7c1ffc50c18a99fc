using System.Windows;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    /// <summary>
    /// The drag mouse icon class.
    /// </summary>
    public class DragMouseIconClass
    {
        /// <summary>
        /// The DragMouseIcon dependency property.
        /// </summary>
        public static readonly DependencyProperty DragMouseIconProperty = DependencyProperty.RegisterAttached(
            "DragMouseIcon",
            typeof(bool),
            typeof(ItemsControlExtensions),
            new UIPropertyMetadata(false, OnDragMouseIconChanged));

        /// <summary>
        /// The get drag mouse icon
        /// </summary>
        /// <param name="dependencyObject">The dependency object.</param>
        /// <returns>The get drag mouse icon</returns>
        public static bool GetDragMouseIcon(DependencyObject dependencyObject)
        {
            // Returns false when the value was never set on the object.
            return (bool)dependencyObject.GetValue(DragMouseIconProperty);
        }

        /// <summary>
        /// The set drag mouse icon
        /// </summary>
        /// <param name="dependencyObject">The dependency object.</param>
        /// <param name="value">The value.</param>
        public static void SetDragMouseIcon(DependencyObject dependencyObject, bool value)
        {
            dependencyObject.SetValue(DragMouseIconProperty, value);
        }

        /// <summary>
        /// Called when DragMouseIcon changed.
        /// </summary>
        /// <param name="dependencyObject">DependencyObject.</param>
        /// <param name="e">DependencyPropertyChangedEventArgs.</param>
        private static void OnDragMouseIconChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            // Only a Window reacts to this value. On any other element it is stored but has no
            // effect.
            var window = dependencyObject as Window;
            if (window != null)
            {
                bool activated = (bool)e.NewValue;
                var eh = new DragEventHandler((object sender, DragEventArgs args) =>
                {
                    DragMouseIcon(args);
                });

                if (activated)
                {
                    window.DragOver += eh;
                }
                else
                {
                    window.DragOver -= eh;
                }
            }
        }

        /// <summary>
        /// The drag mouse icon by do frop.
        /// </summary>
        /// <param name="e">The event args.</param>
        private static void DragMouseIcon(DragEventArgs e)
        {
            // Acts only when the drag source allows copying. Otherwise Effects and Handled are
            // left as they were.
            if ((e.AllowedEffects & DragDropEffects.Copy) == DragDropEffects.Copy)
            {
                // File drops show the copy cursor. Any other dragged data shows the no-drop
                // cursor.
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    e.Effects = DragDropEffects.Copy;
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                }

                // Handled so later DragOver handlers along the route do not override the chosen
                // effect.
                e.Handled = true;
            }
        }
    }
}
