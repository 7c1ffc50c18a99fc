/*
 * Checks that a directory identifier is a key of the current view's directory lookup map. Empty
 * input passes, and so does any value while that map or the map set is null, since there is
 * nothing to check against yet.
 */
using System.Globalization;
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.Configuration;

namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules
{
    public class ExistedDirectoryIdentifierValidationRule: ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var directory = value as string;
            if (string.IsNullOrEmpty(directory))
            {
                return new ValidationResult(true, null);
            }

            // With no maps loaded, the value cannot be judged, so it is let through rather than
            // flagged.
            if (GeneralConfig.MainWindowViewModel.CurrentView.LookupMaps == null ||
                GeneralConfig.MainWindowViewModel.CurrentView.LookupMaps.DirectoryMap == null)
            {
                return new ValidationResult(true, null);
            }

            // A lookup by key only. How case is matched depends on the map's comparer.
            if (!GeneralConfig.MainWindowViewModel.CurrentView.LookupMaps.DirectoryMap.ContainsKey(directory))
                return new ValidationResult(false, TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("DontExistsDirectoryInMSI"));

            return new ValidationResult(true, null);
        }
    }
}
