/*
 * Text-block cell control that styles its hosting DataGridCell from the cell's value and chooses
 * what its inner text block shows. SetStyle and SetBindingMode each run the base behaviour first
 * and then add their own bindings, reading Table, ColumnName, Mode and DataContext at the time
 * they are called.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Tordadex.MsiEditor.Wpf.ViewModels;
using Tordadex.MsiEditor.Lookup;
using Tordadex.MsiEditor.Wpf.Helpers;
using System.Windows.Threading;
using Tordadex.MsiEditor.Wpf.Converters;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    public partial class CellTextBlock : CellControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CellTextBlock"/> class.
        /// </summary>
        public CellTextBlock()
        {
            InitializeComponent();
        }

        protected override void SetStyle()
        {
            base.SetStyle();

            //insert edit text box
            if (this.Mode == CellMode.Insert || Table is MsiCustomTable)
            {
                return;
            }
            
            // Binds to the property named by ColumnName on the row DataContext, and
            // CellStyleConverter maps that value, with ErrorText as its parameter, to a Style.
            // Insert mode and custom tables keep the base style.
            var bind = new Binding(string.Format("{0}", ColumnName))
            {
                Converter = new CellStyleConverter(),
                ConverterParameter = this.ErrorText,
                Source = this.DataContext
            };

            // The style goes on the containing cell rather than on this control, and only when the
            // logical parent is a DataGridCell; otherwise nothing is applied.
            DataGridCell cell = this.Parent as DataGridCell;
            if (cell != null)
                cell.SetBinding(DataGridCell.StyleProperty, bind);
        }

        protected override void SetBindingMode()
        {
            base.SetBindingMode();

            Binding bind = new Binding("HexValue") { Source = this, Mode = BindingMode.TwoWay, ValidatesOnExceptions = true };
            // The inherited Binding is applied first as the default text source. For a ShowHex
            // column it is replaced by a two-way binding to this control's HexValue, where
            // exceptions raised while updating the source become validation errors.
            this.tbText.SetBinding(TextBlock.TextProperty, Binding);
            if (Table != null && ColumnName != null)
            {
                if (Table.Columns[ColumnName].ShowHex)
                {
                    this.tbText.SetBinding(TextBlock.TextProperty, bind);
                }
            }
        }
    }
}
