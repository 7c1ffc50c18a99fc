/*
 * Rejects a new component identifier that already exists as a key in the current view's component
 * lookup map.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Lookup.LookupMaps;

namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules
{
    public class UniqueComponentIdentifierValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // The rule reads the selected feature-component tree item from the global main window
            // view model, not from the binding.
            var selectedTreeItemBase = GeneralConfig.MainWindowViewModel.CurrentView.SelectedItemInFeatureComponentTree;
            var stringValue = value as string;
            // Empty text passes. So does any value while the selected item is not a component, and
            // a value equal to the item's current name, so keeping a name unchanged never counts
            // as a duplicate.
            if (string.IsNullOrEmpty(stringValue) || selectedTreeItemBase.TreeItemType != TreeItemType.Component || string.Equals(selectedTreeItemBase.Name, stringValue))
                return new ValidationResult(true, null);
            // Without lookup maps there is nothing to compare against, so the value passes.
            if (GeneralConfig.MainWindowViewModel.CurrentView.LookupMaps == null || GeneralConfig.MainWindowViewModel.CurrentView.LookupMaps.ComponentMap == null)
                return new ValidationResult(true, null);
            if (GeneralConfig.MainWindowViewModel.CurrentView.LookupMaps.ComponentMap.ContainsKey(stringValue))
                return new ValidationResult(false, "The same value is already exists.");
            return new ValidationResult(true, null);
        }
    }
}
