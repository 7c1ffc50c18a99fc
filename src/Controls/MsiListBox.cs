/*
 * A ListBox whose items are wrapped in MsiListBoxItem containers and edited from the keyboard: F2
 * starts editing the selected item, Return commits it and moves editing to the next item, and
 * Escape cancels it. Deselected items leave edit mode, and the selected item's container takes
 * focus when the list is loaded.
 */
namespace Tordadex.MsiEditor.Wpf.Controls
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// MsiListBox
    /// </summary>
    public class MsiListBox : ListBox
    {
        /// <summary>
        /// MsiListBox constructor
        /// </summary>
        public MsiListBox()
        {
            this.Loaded += this.OnLoaded;
        }

        /// <summary>
        /// IsItemItsOwnContainerOverride
        /// </summary>
        /// <param name="item">sender's item</param>>
        /// <returns>bool isItOwn</returns>
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            // Items that already are MsiListBoxItem serve as their own containers; any other item
            // gets a new MsiListBoxItem from GetContainerForItemOverride, which the key handling
            // below relies on.
            return item is MsiListBoxItem;
        }

        /// <summary>
        /// Container for item override
        /// </summary>
        /// <returns>MsiListBoxItem</returns>
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new MsiListBoxItem();
        }

        /// <summary>
        /// Map key's event
        /// </summary>
        /// <param name="e">key event args</param>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            var selectedItem = this.SelectedItem;
            if (selectedItem == null)
            {
                return;
            }

            var container = this.ItemContainerGenerator.ContainerFromItem(this.SelectedItem) as MsiListBoxItem;
            if (container == null)
            {
                return;
            }

            // Marking F2 handled keeps it from going further; F2 while already editing matches
            // none of the checks and does nothing.
            if (e.Key == Key.F2 && !container.IsInEditMode)
            {
                e.Handled = true;
                container.BeginEdit();
                return;
            }

            // Return while editing commits, whatever modifiers are held.
            if ((e.Key == Key.Return && container.IsInEditMode) ||
                (e.Key == Key.Return && e.KeyboardDevice.Modifiers == ModifierKeys.Control && container.IsInEditMode))
            {
                e.Handled = true;
                container.ComitEdit();

                // The next item is the one below, except on the last item, which stays selected
                // and is edited again; with 5 items, index 2 moves to 3 and index 4 stays at 4.
                var newIndex = this.SelectedIndex == this.Items.Count - 1 ? this.SelectedIndex : this.SelectedIndex + 1;
                this.SelectedItem = this.Items[newIndex];
                // ContainerFromItem gives null for an item whose container is not generated, and
                // then editing is not started.
                var newContainer = this.ItemContainerGenerator.ContainerFromItem(this.SelectedItem) as MsiListBoxItem;
                if (newContainer != null)
                {
                    newContainer.BeginEdit();
                }
            }
            else if (e.Key == Key.Escape && container.IsInEditMode)
            {
                e.Handled = true;
                // CancelEdit puts back the value saved by BeginEdit; Focus keeps keyboard input on
                // the item after editing ends.
                container.CancelEdit();
                container.Focus();
            }
        }

        /// <summary>
        /// Occurs when selecting items events happened
        /// </summary>
        /// <param name="e">args</param>
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            foreach (object removedItem in e.RemovedItems)
            {
                // Without this, an item would stay in edit mode after the selection leaves it by
                // mouse or arrow keys.
                var c = this.ItemContainerGenerator.ContainerFromItem(removedItem) as MsiListBoxItem;
                if (c != null)
                {
                    c.IsInEditMode = false;
                }
            }

            base.OnSelectionChanged(e);
        }

        /// <summary>
        /// Occurs on control loaded
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">event args</param>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Runs on each Loaded event; with no selection or no generated container nothing is
            // focused.
            if (this.SelectedItem != null)
            {
                var container = this.ItemContainerGenerator.ContainerFromItem(this.SelectedItem) as MsiListBoxItem;
                if (container != null)
                {
                    container.Focus();
                }
            }
        }
    }
}
