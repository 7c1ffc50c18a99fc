/*
 * Checks that a feature identifier is a key of the current view's feature lookup map. Empty input
 * is accepted, and any value passes while the map set or the feature map is null.
 */
using System.Globalization;
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.Configuration;

namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules
{
    public class ExistedFeatureIdentifierValidationRule: ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var feature = value as string;
            if (string.IsNullOrEmpty(feature))
            {
                return new ValidationResult(true, null);
            }

            // No map means no basis for rejecting, so validation passes until the maps exist.
            if (GeneralConfig.MainWindowViewModel.CurrentView.LookupMaps == null ||
                GeneralConfig.MainWindowViewModel.CurrentView.LookupMaps.FeatureMap == null)
            {
                return new ValidationResult(true, null);
            }

            // Only a key lookup in FeatureMap is done; values elsewhere in the maps are not
            // consulted.
            if (!GeneralConfig.MainWindowViewModel.CurrentView.LookupMaps.FeatureMap.ContainsKey(feature))
                return new ValidationResult(false, TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("DontExistsFeatureInMSI"));

            return new ValidationResult(true, null);
        }
    }
}
