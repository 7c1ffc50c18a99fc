/*
 * Rejects a feature identifier that is already used as a key in the current view's feature lookup
 * map.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Lookup.LookupMaps;

namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules
{
    public class UniqueFeatureIdentifierValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Context comes from the global main window view model: the item currently selected in
            // the feature-component tree.
            var selectedTreeItemBase = GeneralConfig.MainWindowViewModel.CurrentView.SelectedItemInFeatureComponentTree;
            var stringValue = value as string;
            // Passes for empty text, when the selected tree item is not a feature, or when the
            // value equals that feature's existing name.
            if (string.IsNullOrEmpty(stringValue) || selectedTreeItemBase.TreeItemType != TreeItemType.Feature || string.Equals(selectedTreeItemBase.Name, stringValue))
                return new ValidationResult(true, null);
            // If the view has no lookup maps or no feature map yet, duplicates cannot be checked
            // and the value passes.
            if (GeneralConfig.MainWindowViewModel.CurrentView.LookupMaps == null || GeneralConfig.MainWindowViewModel.CurrentView.LookupMaps.FeatureMap == null)
                return new ValidationResult(true, null);
            // The check uses the map's own ContainsKey, so the map's key comparer decides case
            // sensitivity.
            if (GeneralConfig.MainWindowViewModel.CurrentView.LookupMaps.FeatureMap.ContainsKey(stringValue))
                return new ValidationResult(false, "The same value is already exists.");
            return new ValidationResult(true, null);
        }
    }
}
