/*
 * Checks that a key path names an entry in one of the current view's ODBC data source, file or
 * registry lookup maps. Validation is skipped while there is no view or the view is not completely
 * loaded.
 */
using System.Globalization;
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.Configuration;

namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules
{
    public class ExistedKeyPathValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Null values, a missing view model or view, and a view still loading all pass. This
            // avoids errors while the maps may be partly filled.
            if (value == null || GeneralConfig.MainWindowViewModel == null ||
                GeneralConfig.MainWindowViewModel.CurrentView == null ||
                !GeneralConfig.MainWindowViewModel.CurrentView.CompletelyLoaded)
            {
                return new ValidationResult(true, null);
            }

            // An empty string is not null, so it still goes through the map checks and fails
            // unless it is a key.
            var keyPath = value.ToString();

            // The maps are tried in turn and the first hit accepts. The order does not change the
            // result.
            if (GeneralConfig.MainWindowViewModel.CurrentView.LookupMaps.OdbcDataSourceMap.ContainsKey(keyPath))
            {
                return new ValidationResult(true, null);
            }
            if (GeneralConfig.MainWindowViewModel.CurrentView.LookupMaps.FileMap.ContainsKey(keyPath))
            {
                return new ValidationResult(true, null);
            }
            if (GeneralConfig.MainWindowViewModel.CurrentView.LookupMaps.RegistryMap.ContainsKey(keyPath))
            {
                return new ValidationResult(true, null);
            }

            return new ValidationResult(false, "This KeyPath doesn't exist in current MSI.");
            
        }
    }
}
