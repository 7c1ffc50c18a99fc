namespace Tordadex.MsiEditor.Wpf.Controls
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    using Tordadex.MsiEditor.Wpf.ViewModels;

    /// <summary>
    /// MsiListBox Item
    /// </summary>
    public class MsiListBoxItem : ListBoxItem
    {
        /// <summary>
        /// IsInEditModeProperty
        /// </summary>
        public static readonly DependencyProperty IsInEditModeProperty = DependencyProperty.Register("IsInEditMode", typeof(bool), typeof(MsiListBoxItem), new UIPropertyMetadata(false));

        /// <summary>
        /// oldValue
        /// </summary>
        private object oldValue;

        /// <summary>
        /// isEditableClick
        /// </summary>
        private bool isEditableClick;

        /// <summary>
        /// MsiListBoxItem constructor
        /// </summary>
        public MsiListBoxItem()
        {
            this.PreviewMouseDown += this.OnPreviewMouseDown;
            this.LostFocus += this.MsiListBoxItemLostFocus;
        }

        /// <summary>
        /// IsInEditMode
        /// </summary>
        public bool IsInEditMode
        {
            get
            {
                return (bool)this.GetValue(IsInEditModeProperty);
            }

            set
            {
                this.SetValue(IsInEditModeProperty, value);
            }
        }

        /// <summary>
        /// Value
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// Start edit item
        /// </summary>
        public void BeginEdit()
        {
            // The value is saved after edit mode is switched on. CancelEdit restores that saved
            // copy.
            this.IsInEditMode = true;
            this.SaveBindingValue();
        }

        /// <summary>
        /// Commit edited item
        /// </summary>
        public void ComitEdit()
        {
            this.IsInEditMode = false;
        }

        /// <summary>
        /// Cancel edit item
        /// </summary>
        public void CancelEdit()
        {
            // The saved value is restored while still in edit mode, then editing ends. Only
            // NewRowViewModel content is saved and restored.
            this.ClearBindingValue();
            this.IsInEditMode = false;
        }

        /// <summary>
        /// Save binding value
        /// </summary>
        private void SaveBindingValue()
        {
            var child = this.Content as NewRowViewModel;
            if (child != null)
            {
                // oldValue is only captured for NewRowViewModel content. For other content,
                // CancelEdit leaves the value as it is.
                this.oldValue = child.Value;
            }
        }

        /// <summary>
        /// ClearBindingValue
        /// </summary>
        private void ClearBindingValue()
        {
            var child = this.Content as NewRowViewModel;
            if (child != null)
            {
                child.Value = this.oldValue;
            }
        }

        /// <summary>
        /// Occurs when mouse click down happened
        /// </summary>
        /// <param name="sender">OnPreviewMouseDown sender</param>
        /// <param name="e">event args</param>
        private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the left button selects the item and starts editing.
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            this.IsSelected = true;
            this.BeginEdit();
        }

        /// <summary>
        /// Occurs when mouse left
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">event args</param>
        private void MsiListBoxItemLostFocus(object sender, RoutedEventArgs e)
        {
            // LostFocus is routed and bubbles from children, so focus leaving an inner ComboBox
            // does not commit the edit.
            if (e.OriginalSource is ComboBox)
            {
                return;
            }

            this.ComitEdit();
        }
    }
}
