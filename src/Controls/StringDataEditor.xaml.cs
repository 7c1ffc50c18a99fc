/*
 * Editor cell for string values that binds its text box to the cell value and has a lost-focus
 * handler that ends the edit of the parent grid cell.
 */
using System.Windows.Controls;
using System.Windows;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    public partial class StringDataEditor : CellControl
    {
        public StringDataEditor()
        {
            InitializeComponent();
        }

        protected override void SetFocus()
        {
            base.SetFocus();
            tbText.Focus();
        }
        protected override void SetBindingMode()
        {
            base.SetBindingMode();
            tbText.SetBinding(TextBox.TextProperty, Binding);
        }

        public override void SetColumnName(string columnName)
        {
            base.SetColumnName(columnName);
            tbText.ColumnName = columnName;
        }
        /// <summary>
        /// Lets code in the same assembly invoke the base lost-focus handling.
        /// </summary>
        internal void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
        }
        /// <summary>
        /// Does nothing unless the control's logical parent is a DataGridCell.
        /// </summary>
        void CellControl_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            DataGridCell cell = this.Parent as DataGridCell;
            if (cell != null)
                cell.IsEditing = false;
        }
    }
}
