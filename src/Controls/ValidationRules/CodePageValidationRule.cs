/*
 * Accepts a value only if it parses as an int and matches the Code of some entry in the schema's
 * code page list. Null, an empty string and text such as "abc" fail parsing and get the same "does
 * not exist" message as an unknown number.
 */
using System.Linq;
using System.Globalization;
using System.Windows.Controls;
using Tordadex.MsiEditor.Schema;

namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules
{
    public class CodePageValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            int codePage=0;

            if (value == null || !int.TryParse(value.ToString(), out codePage))
            {
                return new ValidationResult(false, TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("CodePageDoesNotExist"));
            }            

            // All returns true when no entry matches, which selects the failure branch. An empty
            // list therefore rejects every number.
            return TableBase.SchemaStorage.CodePages.All(x => x.Code != codePage) ?
                new ValidationResult(false, TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("CodePageDoesNotExist")) :
                new ValidationResult(true, null);
        }
    }
}
