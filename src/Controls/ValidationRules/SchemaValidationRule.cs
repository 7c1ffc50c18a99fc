/*
 * Accepts a value only when its text parses as a short and appears among
 * SchemaStorage.AvailableSchemas.
 */
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using static Tordadex.MsiEditor.Schema.TableBase;
using TranslationByMarkupExtension;

namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules
{
    public class SchemaValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            short schema;
            // Null, non-numeric text, or a number outside the short range such as 70000, fails
            // with the same message as an unknown schema.
            if (value == null || !short.TryParse(value.ToString(), out schema))
                return new ValidationResult(false, ResxTranslationProvider.TranslateFromResource("SchemaDoesNotExist"));
            if (SchemaStorage.AvailableSchemas.All(x => x != schema))
                return new ValidationResult(false, ResxTranslationProvider.TranslateFromResource("SchemaDoesNotExist"));
            return new ValidationResult(true, null);
        }
    }
}
