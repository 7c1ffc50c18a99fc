/*
 * Accepts an empty string or any text Guid.TryParse can read, such as a GUID with or without
 * braces and hyphens. A null value is treated differently from empty and is rejected with the
 * empty-value message.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules
{
    public class GuidValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {                  
            var str = value as string;
            // Null is rejected here, yet an empty string is accepted below, so the two must stay
            // apart.
            if (str == null)
            {
                return new ValidationResult(false, TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("EmptyValueTextMessage"));
            }            

            if (str == string.Empty)
            {
                return new ValidationResult(true, null);
            }

            Guid guid;
            // Guid.TryParse accepts several standard layouts, so the stored text keeps whatever
            // layout was typed.
            if (!Guid.TryParse(str, out guid))
            {
                return new ValidationResult(false, TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorNotValidValue"));
            }

            return new ValidationResult(true, null);
        }
    }
}
