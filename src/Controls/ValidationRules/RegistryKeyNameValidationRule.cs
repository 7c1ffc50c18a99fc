/*
 * Accepts an empty value or a registry key name without a backslash, so the name is a single path
 * segment. For example, "Run" passes and "Software\Run" fails.
 */
using System.Globalization;
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.Configuration;

namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules
{
    public class RegistryKeyNameValidationRule: ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var getStr = value as string;
            if (string.IsNullOrEmpty(getStr))
            {
                return new ValidationResult(true, null);
            }

            // Any backslash fails, including a leading or trailing one.
            if (getStr.Contains("\\"))
            {
                return new ValidationResult(false, TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("WrongRegistryName"));
            }

            return new ValidationResult(true, null);
        }
    }
}
