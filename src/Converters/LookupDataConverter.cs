using System;
using System.Windows.Data;
using Tordadex.MsiEditor.Lookup;
using Tordadex.MsiEditor.Wpf.ViewModels;

namespace Tordadex.MsiEditor.Wpf.Converters
{
    /// <summary>
    /// Getting the lookup for a table column.
    /// </summary>
    public class LookupDataConverter : IMultiValueConverter
    {
        /// <summary>
        /// Index 0 is the row source (a grid row, a new-row model or a single-cell model) and index
        /// 1 is the column name. The result is null until the lookup helper has loaded.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values != null)
            {
                MsiRowView rowView = values[0] as MsiRowView;

                // Data columns name
                string columnName = values[1] as string;

                if(values[0] is MsiRowView)
                { 
                    if (rowView == null || string.IsNullOrEmpty(columnName))
                        return null;


                    // If Row value and lookup info not null...
                    if (rowView.Row != null && rowView.Row.Table != null && rowView.Row.Table.Msi != null)
                    {
                        string tableName = rowView.Row.Table.TableName;

                        // Get the lookup helper
                        LookupHelper lookupHelper = rowView.Row.Table.Msi.LookupHelper;

                        // If lookupHelper is ready - get the Lookup from him
                        if (lookupHelper != null && lookupHelper.IsLoaded)
                            return lookupHelper.LookupStorage[tableName, columnName];
                    }
                } else if(values[0] is NewRowViewModel)
                {
                    NewRowViewModel rowViewModel = values[0] as NewRowViewModel;

                    // Data columns name
                    if (rowViewModel == null || string.IsNullOrEmpty(columnName))
                        return null;

                    // If Row value and lookup info not null...
                    if (rowViewModel.Table != null && rowViewModel.Table.Msi != null)
                    {
                        // A lookup already attached to the new-row model takes priority over the
                        // helper's storage.
                        if (rowViewModel.Lookup != null)
                            return rowViewModel.Lookup;

                        string tableName = rowViewModel.Table.TableName;

                        // Get the lookup helper
                        LookupHelper lookupHelper = rowViewModel.Table.Msi.LookupHelper;

                        if(lookupHelper != null && lookupHelper.IsLoaded)
                            return lookupHelper.LookupStorage[tableName, columnName];
                    }
                }else if(values[0] is CellViewModelForTabs)
                {
                    CellViewModelForTabs cellModel = values[0] as CellViewModelForTabs;

                    // Data columns name
                    if (cellModel == null || string.IsNullOrEmpty(columnName))
                        return null;

                    // If Row value and lookup info not null...
                    if (cellModel.Table != null && cellModel.Table.Msi != null)
                    {
                        string tableName = cellModel.Table.TableName;

                        // Get the lookup helper
                        LookupHelper lookupHelper = cellModel.Table.Msi.LookupHelper;

                        // If lookupHelper is ready - get the Lookup from him
                        if (lookupHelper != null && lookupHelper.IsLoaded)
                            return lookupHelper.LookupStorage[tableName, columnName];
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
