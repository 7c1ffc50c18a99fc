/*
 * Accepts an empty value or an identifier that starts with a letter or underscore, followed by up
 * to 30 letters, digits, underscores or dots. That gives 1 to 31 characters in total.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules
{
    public class MsiIdentifierValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string str = value as string;
            if (string.IsNullOrEmpty(str))
            {
                return new ValidationResult(true, null);
            }

            if (!validationRx.IsMatch(str))
            {
                return new ValidationResult(false, TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("WrongIdentifierFormat"));
            }

            return new ValidationResult(true, null);
        }

        /// <summary>
        /// Examples with IgnoreCase: "_Foo.1" matches; "1abc" fails on the first character; a
        /// 32-character name fails on length. The regex is compiled once and shared by all
        /// instances.
        /// </summary>
        private static readonly Regex validationRx = new Regex("^[a-z_][a-z_\\.\\d]{0,30}$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }
}
