/*
 * Rejects a name that a sibling of the selected tree item already uses. SelectedTab picks which
 * tree to look in and which message to show: the registry tree for the registry tab, the directory
 * tree for the files tab. Any other tab leaves the item null, so everything passes. Siblings come
 * from the parent's children with the item itself removed, and names are compared
 * case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using Tordadex.MsiEditor.Lookup.LookupMaps;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Wpf.Helpers;

namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules
{
    public class ExistedTreeItemBaseChildValidationRule : ValidationRule
    {
        /// <summary>
        /// Set from XAML or code before validation runs; it picks both the tree and the message.
        /// </summary>
        public EditorTabType SelectedTab { get; set; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            TreeItemBase currentItem = null;
            var existedChild = false;
            var errorMessage = string.Empty;

            var value1 = value as string;
            if (SelectedTab == EditorTabType.RegistryTab)
            {
                errorMessage = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("RegistryKeyExists");
                currentItem = GeneralConfig.MainWindowViewModel.CurrentView.SelectedRegistryInTree;
            }
            if (SelectedTab == EditorTabType.FilesTab)
            {
                errorMessage = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("DirectoryExists");
                currentItem = GeneralConfig.MainWindowViewModel.CurrentView.SelectedDirectoryInTree;
            }

            // A root item has no parent and so no siblings; it and null input always pass.
            if (value1 == null || currentItem == null || currentItem.Parent == null)
            {
                return new ValidationResult(true, null);
            }

            // Working on a copy means removing the current item does not change the tree's own
            // collection.
            var children = new List<TreeItemBase>(currentItem.Parent.Children);
            if (children.Any())
            {
                // Removing the item keeps it from matching itself when its name is unchanged.
                children.Remove(currentItem);

                if (SelectedTab == EditorTabType.FilesTab)
                    existedChild = children.Cast<DirectoryTreeItem>().FirstOrDefault(el => String.Equals(el.Name, value1, StringComparison.InvariantCultureIgnoreCase) && !el.IsSystemFolder) != null;
                else
                    existedChild = children.FirstOrDefault(el => String.Equals(el.Name, value1, StringComparison.InvariantCultureIgnoreCase)) != null;
            }

            return (existedChild)
                ? new ValidationResult(false, errorMessage)
                : new ValidationResult(true, null);
        }
    }
}
