/*
 * Validation rule that checks a value's string form character by character and fails with a
 * resource message when any character is not a hexadecimal digit.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules
{
    /// <summary>
    /// Accepts text made only of hexadecimal digits; empty text passes.
    /// </summary>
    public class HexValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Null passes, and so does empty text, since All holds on no characters; "1aF" passes
            // in either case, but "0x1F" fails on its "x".
            if (value == null || value.ToString().All(Uri.IsHexDigit))
            {
                return new ValidationResult(true, null);
            }

            return new ValidationResult(false, Properties.Resources.HexRequired);
        }
    }
}
