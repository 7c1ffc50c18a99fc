using System;
using System.Linq;
using System.Windows.Data;
using Tordadex.MsiEditor.Lookup.LookupMaps;
using Tordadex.MsiEditor.Wpf.ViewModels;

namespace Tordadex.MsiEditor.Wpf.Converters
{
    /// <summary>
    /// Multi converter for mainwindow's values
    /// </summary>
    public class MvcSelectedTreeItem : IMultiValueConverter
    {
        /// <summary>
        /// The first binding is the selected tree item and the second is the main window view
        /// model. Nothing is converted; the selection is pushed into the current view as a side
        /// effect, and the result is always null.
        /// </summary>
        public object Convert(object[] values, Type targetType,
                              object parameter, System.Globalization.CultureInfo culture)
        {
            // If one of received value is null we do nothing...
            if (values.Any(value => value == null || Equals(value, System.Windows.DependencyProperty.UnsetValue)))
                return null;

            // Get MainWindow VM
            MainWindowViewModel mainWindowVm = values[1] as MainWindowViewModel;

            // If TreeItem is DirectoryTreeItem we can do something with him...
            if (values[0] is DirectoryTreeItem)
            {
                DirectoryTreeItem item = values[0] as DirectoryTreeItem;
                // Send selected item to current view
                if (mainWindowVm == null || mainWindowVm.CurrentView == null) return null;
                mainWindowVm.CurrentView.SelectedDirectoryInTree = item;
                return null;
            }

            // If TreeItem is RegistryTreeItem we can do something with him...
            if (values[0] is RegistryTreeItem)
            {
                RegistryTreeItem item = values[0] as RegistryTreeItem;
                if (mainWindowVm == null || mainWindowVm.CurrentView == null) return null;
                mainWindowVm.CurrentView.SelectedRegistryInTree = item;
                return null;
            }

            // If TreeItem is FeatureTreeItem or ComponentTreeItem we can do something with him...
            if (values[0] is TreeItemBase)
            {
                TreeItemBase item = values[0] as TreeItemBase;
                // Other TreeItemBase kinds are ignored, so the feature/component selection keeps
                // its previous value.
                if (item.TreeItemType == TreeItemType.Feature || item.TreeItemType == TreeItemType.Component || item.TreeItemType == TreeItemType.ComponentGroup)
                    if (mainWindowVm != null && mainWindowVm.CurrentView != null)
                        mainWindowVm.CurrentView.SelectedItemInFeatureComponentTree = item;
                return null;
            }

            // Nothing to do
            return null;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter,
                                    System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
