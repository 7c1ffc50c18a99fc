/*
 * Rejects multi-line text; every value without a line feed passes.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using TranslationByMarkupExtension;

namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules
{
    public class SingleLineValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Null and empty values pass, so this rule never makes a value required.
            if (value == null)
                return new ValidationResult(true, null);
            var inputString = value.ToString();
            if (string.IsNullOrEmpty(inputString))
                return new ValidationResult(true, null);
            // Only the line-feed character is checked, so text with Windows \r\n endings also
            // fails.
            if (inputString.Contains("\n"))
                return new ValidationResult(false, ResxTranslationProvider.TranslateFromResource("SingleLineRequired"));
            return new ValidationResult(true, null);
        }
    }
}
