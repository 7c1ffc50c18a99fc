/*
 * Stops a feature from being entered as its own parent. The value is rejected only when the
 * selected item in the feature-component tree is a feature whose Name equals it. Empty input,
 * other selected items and no selection all pass.
 */
using System.Globalization;
using System.Windows.Controls;
using Tordadex.MsiEditor.Lookup.LookupMaps;
using Tordadex.MsiEditor.Wpf.Configuration;

namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules
{
    public class SameFeatureParentAndFeatureIdentifierValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var str = value as string;
            if (string.IsNullOrEmpty(str))
            {
                return new ValidationResult(true, null);
            }

            var tree = GeneralConfig.MainWindowViewModel.CurrentView.SelectedItemInFeatureComponentTree;
            // "is" is false for null, so having nothing selected passes.
            if (tree is FeatureTreeItem)
            {
                var featureTreeItem = tree as FeatureTreeItem;
                // Equals here is ordinal and case-sensitive, so "Main" and "main" count as
                // different features.
                if (str.Equals(featureTreeItem.Name))
                {
                    return new ValidationResult(false, "Feature cannot be a parent to itself.");
                }
            }


            return new ValidationResult(true, null);
        }
    }
}
