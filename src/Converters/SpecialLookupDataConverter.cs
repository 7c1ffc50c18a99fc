using System;
using System.Windows.Data;
using Tordadex.MsiEditor.Lookup;
using Tordadex.MsiEditor.Wpf.ViewModels;

namespace Tordadex.MsiEditor.Wpf.Converters
{
    /// <summary>
    /// Getting the special lookup for a table column.
    /// </summary>
    public class SpecialLookupDataConverter : IMultiValueConverter
    {
        /// <summary>
        /// Index 0 is the row source and index 1 the special lookup type name. The lookup is keyed
        /// by table and type, and the result is null until the helper has loaded.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values != null)
            {
                string lookupType = values[1] as string;

                if(values[0] is MsiRowView)
                {
                    // Get row value - null if ViewModel or Value is null
                    MsiRowView rowView = values[0] as MsiRowView;

                    // Lookup type - should be as SpecialLookupTable.ToString()

                    if (rowView == null || string.IsNullOrEmpty(lookupType))
                        return null;


                    // If Row value and lookup info not null...
                    if (rowView.Row != null && rowView.Row.Table != null && rowView.Row.Table.Msi != null)
                    {
                        string tableName = rowView.Row.Table.TableName;
                        LookupHelper lookupHelper = rowView.Row.Table.Msi.LookupHelper;

                        // Only for grid rows, a Component lookup in the CustomAction table is
                        // served from the CreateFolder table's Component_ lookup. New-row and cell
                        // models do not get this remapping.
                        if (tableName.Equals(MsiStandartTables.MsiCustomTables.CustomAction.ToString()) && lookupType.Equals("Component"))
                        {
                            tableName = MsiStandartTables.MsiStandardTables.CreateFolder.ToString();
                            lookupType = "Component_";
                        }

                        // If lookupHelper is ready - get the Lookup from him
                        if (lookupHelper != null && lookupHelper.IsLoaded)
                            return lookupHelper.SpecialLookupStorage[tableName, lookupType];
                    }
                } else if(values[0] is NewRowViewModel)
                {
                    NewRowViewModel rowViewModel = values[0] as NewRowViewModel;

                    // Lookup type - should be as SpecialLookupTable.ToString()

                    if (rowViewModel == null || string.IsNullOrEmpty(lookupType))
                        return null;

                    // If Row value and lookup info not null...
                    if (rowViewModel.Table != null && rowViewModel.Table.Msi != null)
                    {
                        string tableName = rowViewModel.Table.TableName;

                        // Get the lookup helper
                        LookupHelper lookupHelper = rowViewModel.Table.Msi.LookupHelper;

                        // If lookupHelper is ready - get the Lookup from him
                        if (lookupHelper != null && lookupHelper.IsLoaded)
                            return lookupHelper.SpecialLookupStorage[tableName, lookupType];
                    }
                } else if(values[0] is CellViewModelForTabs)
                {
                    CellViewModelForTabs cellModel = values[0] as CellViewModelForTabs;

                    // Lookup type - should be as SpecialLookupTable.ToString()

                    if (cellModel == null || string.IsNullOrEmpty(lookupType))
                        return null;

                    // If Row value and lookup info not null...
                    if (cellModel.Table != null && cellModel.Table.Msi != null)
                    {
                        string tableName = cellModel.Table.TableName;

                        // Get the lookup helper
                        LookupHelper lookupHelper = cellModel.Table.Msi.LookupHelper;

                        // If lookupHelper is ready - get the Lookup from him
                        if (lookupHelper != null && lookupHelper.IsLoaded)
                            return lookupHelper.SpecialLookupStorage[tableName, lookupType];
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Convert back - not implemented
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter,
                                    System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
