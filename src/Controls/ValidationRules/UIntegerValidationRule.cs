/*
 * Accepts null, empty text, or text that uint.TryParse reads as an unsigned 32-bit number from 0
 * to 4294967295.
 */
using System.Globalization;
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.Configuration;

namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules
{
    public class UIntegerValidationRule : ValidationRule
    {

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value == null)
            {
                return new ValidationResult(true, null);
            }

            // ToString is used so boxed numbers as well as strings can be checked.
            if (string.IsNullOrEmpty(value.ToString()))
            {
                return new ValidationResult(true, null);
            }


            uint retVal;
            // "-1" fails, and so does "4294967296", since it overflows the range.
            if (!uint.TryParse(value.ToString(), out retVal))
            {
                return new ValidationResult(false, TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("NumberRequired"));
            }

            return new ValidationResult(true, null);
        }


    }
}
