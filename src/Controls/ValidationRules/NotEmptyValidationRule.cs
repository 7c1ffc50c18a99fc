/*
 * Rejects values that are null, empty or made only of spaces; everything else passes.
 */
using System.Globalization;
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.Configuration;

namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules
{
    public class NotEmptyValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var strVal = value as string;
            if (string.IsNullOrEmpty(strVal))
            {
                // Null is mapped to empty so Trim below cannot throw.
                strVal = string.Empty;
            }

            // Only the space character is trimmed, so "   " is rejected but a lone tab passes.
            strVal = strVal.Trim(new char[] { ' ' });

            return string.IsNullOrEmpty(strVal)
                       ? new ValidationResult(false, TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("EmptyValueTextMessage"))
                       : new ValidationResult(true, null);
        }

    }
}
