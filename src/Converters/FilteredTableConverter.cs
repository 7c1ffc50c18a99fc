/*
 * Turns a bound custom table into the shared view model that shows its filtered rows. It picks the
 * file-system, registry or property slot on the current view according to the table's custom type.
 * Each slot's view model is created on first use and reused afterwards, with its Table replaced by
 * the table's FilteredTable on every conversion. Before that, type-specific state from the view is
 * pushed into the table. Non-custom tables, or a missing main view model or current view, pass
 * through unchanged.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using Tordadex.MsiEditor.Lookup.LookupMaps;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Wpf.ViewModels;

namespace Tordadex.MsiEditor.Wpf.Converters
{
    public class FilteredTableConverter : IValueConverter
    {
        #region Implementation of IValueConverter
        public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
        {
            MsiCustomTable msiTable = value as MsiCustomTable;
            if ( msiTable == null )
                return value;
            if (GeneralConfig.MainWindowViewModel == null || GeneralConfig.MainWindowViewModel.CurrentView == null)
                return value;
            switch (msiTable.CustomTableType)
            {
                case Lookup.MsiStandartTables.MsiCustomTables.FileSystem:
                    if (GeneralConfig.MainWindowViewModel.CurrentView.FilteredFileTableViewModel == null)
                    {
                        GeneralConfig.MainWindowViewModel.CurrentView.FilteredFileTableViewModel = new MsiTableViewModel();
                    }
                    // The Size column's hex flag is copied from the file-system table's default
                    // view only when the view model already holds a table, so the first conversion
                    // leaves the flag as it is.
                    if (GeneralConfig.MainWindowViewModel.CurrentView.FilteredFileTableViewModel.Table != null)
                    {
                        msiTable.Columns["Size"].ShowHex = GeneralConfig.MainWindowViewModel.CurrentView.FileSystemCustomTable.DefaultView.TriggerShowHex;
                    }
                    GeneralConfig.MainWindowViewModel.CurrentView.FilteredFileTableViewModel.Table = msiTable.FilteredTable;
                    return GeneralConfig.MainWindowViewModel.CurrentView.FilteredFileTableViewModel;
                case Lookup.MsiStandartTables.MsiCustomTables.Registry :
                    // Registry selection is applied only when the view model already exists. On
                    // the first conversion the view model is just created and the table keeps its
                    // current SelectedItemIDs.
                    if (GeneralConfig.MainWindowViewModel.CurrentView.FilteredRegistryTableViewModel == null)
                    {
                        GeneralConfig.MainWindowViewModel.CurrentView.FilteredRegistryTableViewModel = new MsiTableViewModel();
                    }
                    else
                    {
                        var currentRegistry = GeneralConfig.MainWindowViewModel.CurrentView.SelectedRegistryInTree;
                        // The selected tree node's map item IDs become the table's selection set.
                        // A node without a list sets it to null, and no selected node leaves the
                        // set untouched.
                        if (currentRegistry != null)
                            msiTable.SelectedItemIDs = currentRegistry.MapItemList == null
                                ? null
                                : new System.Collections.Generic.HashSet<string>(
                                      currentRegistry.MapItemList.Select(id => id.MapItemId));
                    }
                    GeneralConfig.MainWindowViewModel.CurrentView.FilteredRegistryTableViewModel.Table = msiTable.FilteredTable;
                    return GeneralConfig.MainWindowViewModel.CurrentView.FilteredRegistryTableViewModel;
                case Lookup.MsiStandartTables.MsiCustomTables.Propetry:
                    if (GeneralConfig.MainWindowViewModel.CurrentView.FilteredPropertyTableViewModel == null)
                    {
                        GeneralConfig.MainWindowViewModel.CurrentView.FilteredPropertyTableViewModel = new MsiTableViewModel();
                    }
                    // Only a table of the derived property type receives the current view's
                    // property filters; other tables of this custom type are wrapped without them.
                    if (msiTable is MsiCustomPropertyTable)
                    {
                        var table = msiTable as MsiCustomPropertyTable;
                        table.FiltersProperty = GeneralConfig.MainWindowViewModel.CurrentView.FiltersForMsiCustomPropertyTable;
                    }
                    GeneralConfig.MainWindowViewModel.CurrentView.FilteredPropertyTableViewModel.Table = msiTable.FilteredTable;
                    return GeneralConfig.MainWindowViewModel.CurrentView.FilteredPropertyTableViewModel;
            }
            // Custom types other than these three yield null.
            return null;
        }

        public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
