using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.Controls.DataEditors;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    /// <summary>
    /// A text box for an integer cell that can show its number in decimal or, with a "0x"
    /// prefix, in hexadecimal. Hexadecimal text is the number in two's complement for the cell's
    /// type, as the grid shows it (short -1 is "0xFFFF").
    /// </summary>
    public class MsiNumericTextBox : TextBox
    {
        public MsiNumericTextBox()
        {
            this.CurrentMode = NumericMode.Decimal;
        }

        /// <summary>
        /// Gets or sets the form the text is in. Setting it does not convert the text; the
        /// Switch methods do.
        /// </summary>
        public NumericMode CurrentMode { get; set; }

        /// <summary>
        /// Gets or sets the name of the cell's column.
        /// </summary>
        public string ColumnName { get; set; }

        /// <summary>
        /// Gets or sets the cell's type: short, int or long. Text of any other type is never
        /// converted.
        /// </summary>
        public Type Type { get; set; }

        /// <summary>
        /// Rewrites decimal text in hexadecimal. Text that is not a number of the type stays as
        /// it is.
        /// </summary>
        public void SwitchToHex()
        {
            long number;
            if (this.TryParse(this.Text, NumberStyles.Integer, out number))
            {
                this.Text = "0x" + this.Format(number, "X");
            }
        }

        /// <summary>
        /// Rewrites hexadecimal text, with or without "0x", in decimal. Text that is not a number
        /// of the type stays as it is.
        /// </summary>
        public void SwitchToDec()
        {
            string text = this.Text ?? string.Empty;
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(2);
            }

            long number;
            if (this.TryParse(text, NumberStyles.AllowHexSpecifier, out number))
            {
                this.Text = this.Format(number, "D");
            }
        }

        /// <summary>
        /// The cell stores decimal numbers, so hexadecimal text is turned back into decimal before
        /// the binding writes the text to the cell on lost focus.
        /// </summary>
        protected override void OnLostFocus(RoutedEventArgs e)
        {
            if (this.CurrentMode == NumericMode.Hex)
            {
                this.SwitchToDec();
                this.CurrentMode = NumericMode.Decimal;
            }

            base.OnLostFocus(e);
        }

        /// <summary>
        /// Parses the text as a number of the cell's type, widened to long.
        /// </summary>
        private bool TryParse(string text, NumberStyles style, out long number)
        {
            bool parsed = false;
            number = 0;
            if (this.Type == typeof(short))
            {
                short value;
                parsed = short.TryParse(text, style, CultureInfo.InvariantCulture, out value);
                number = value;
            }
            else if (this.Type == typeof(int))
            {
                int value;
                parsed = int.TryParse(text, style, CultureInfo.InvariantCulture, out value);
                number = value;
            }
            else if (this.Type == typeof(long))
            {
                parsed = long.TryParse(text, style, CultureInfo.InvariantCulture, out number);
            }

            return parsed;
        }

        /// <summary>
        /// Formats the number at the width of the cell's type, so negative numbers in hexadecimal
        /// are two's complement of that width.
        /// </summary>
        private string Format(long number, string format)
        {
            if (this.Type == typeof(short))
            {
                return ((short)number).ToString(format, CultureInfo.InvariantCulture);
            }

            if (this.Type == typeof(int))
            {
                return ((int)number).ToString(format, CultureInfo.InvariantCulture);
            }

            return number.ToString(format, CultureInfo.InvariantCulture);
        }
    }
}
