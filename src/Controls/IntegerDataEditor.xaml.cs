/*
 * Editor cell for integer values: a text box bound to the cell value that, for columns flagged
 * ShowHex, switches its display between hex and decimal once the binding is set.
 */
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.Controls.DataEditors;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    /// <summary>
    /// Interaction logic for IntegerDataEditor.xaml
    /// </summary>
    public partial class IntegerDataEditor : CellControl
    {
        public IntegerDataEditor()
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
            // Runs after the text binding is attached, so the mode switch works on the bound
            // value; columns without ShowHex keep the text box's starting mode.
            if (Table.Columns[ColumnName].ShowHex)
                ConvertValueToCurrent();
        }

        private void ConvertValueToCurrent()
        {
            tbText.Type = Type;
            // Toggles the mode: Hex becomes Decimal and any other mode becomes Hex. The switch
            // below then calls the matching method for the new mode.
            tbText.CurrentMode = (tbText.CurrentMode == NumericMode.Hex) ? NumericMode.Decimal : NumericMode.Hex;
            switch (tbText.CurrentMode)
            {
                case NumericMode.Hex:
                    tbText.SwitchToHex();
                    break;

                case NumericMode.Decimal:
                    tbText.SwitchToDec();
                    break;

                default:
                    break;
            }
            // Puts the caret after the converted text.
            tbText.CaretIndex = tbText.Text.Length;
        }

        public override void SetColumnName(string columnName)
        {
            base.SetColumnName(columnName);
            tbText.ColumnName = columnName;
        }
    }
}
