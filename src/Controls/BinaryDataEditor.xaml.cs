/*
 * Edits a binary cell by binding tbText's Text to the binding that CellControl prepares, and shows
 * one of two panels depending on the cell mode. The column name given to SetColumnName reaches
 * both the base control and tbText.
 */
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.ViewModels;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    /// <summary>
    /// Interaction logic for BinaryDataEditor.xaml
    /// </summary>
    public partial class BinaryDataEditor : CellControl
    {
        public BinaryDataEditor()
        {
            this.InitializeComponent();
        }

        protected override void SetBindingMode()
        {
            // This runs before tbText is bound, so whatever the base sets on this.Binding is
            // already in place when the binding is attached.
            base.SetBindingMode();

            ////Setting binding only for TextProperty instead of SelectedValuePath for Value
            tbText.SetBinding(TextBox.TextProperty, this.Binding);
        }

        protected override void SetFocus()
        {
            base.SetFocus();
        }

        protected override void OnModePropertyChanged()
        {
            base.OnModePropertyChanged();
            
            // Only Edit shows editPanel, and every other mode shows insertPanel, so exactly one
            // panel is visible at a time.
            if (this.Mode == CellMode.Edit)
            {
                this.editPanel.Visibility = System.Windows.Visibility.Visible;
                this.insertPanel.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                this.editPanel.Visibility = System.Windows.Visibility.Collapsed;
                this.insertPanel.Visibility = System.Windows.Visibility.Visible;
            }
        }

        public override void SetColumnName(string columnName)
        {
            base.SetColumnName(columnName);
            tbText.ColumnName = columnName;
        }
    }
}
