/*
 * Builds the editing view model for one selected table cell from bound values: the package view
 * model, row key, table name, column name, the content control whose width is used, and an
 * optional new-row flag. It resolves the table, row and column and fills a CellViewModelForTabs
 * from them. Then, if the lookup helper has loaded, it adds lookup data chosen by the package's
 * lookup configuration, and any missing piece yields null.
 */
using System;
using System.Linq;
using System.Windows.Data;
using Tordadex.MsiEditor.Schema;
using Tordadex.MsiEditor.Wpf.Controls;
using Tordadex.MsiEditor.Wpf.ViewModels;

namespace Tordadex.MsiEditor.Wpf.Converters
{
    /// <summary>
    /// Class that Convert the datatable - mainwindow's values.
    /// </summary>
    public class MvcCreateNewSingleCellEditViewModel : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType,
                              object parameter, System.Globalization.CultureInfo culture)
        {
            MsiViewModel msi = values[0] as MsiViewModel;
            string id = values[1] as string;
            string tableName = values[2] as string;
            string fieldName = values[3] as string;
            MsiContentControl content = values[4] as MsiContentControl;
            // The sixth value is optional, and only a boxed true turns on new-row mode, so a
            // missing, null or non-bool value means editing an existing row; indices 0 to 4 are
            // read unconditionally, so fewer than five values throws.
            bool isNew = values.Length >= 6 && ((values[5] is bool) && ((bool)values[5]));
            // In new-row mode an empty key is allowed, because there is no existing row to find
            // yet.
            if (msi == null || ((string.IsNullOrEmpty(id) && !isNew) || string.IsNullOrEmpty(tableName) ||
                                string.IsNullOrEmpty(fieldName) || content == null))
                return null;
            //we execute this code only if one cell is selected
            MsiTable table = msi.Msi.Tables.FirstOrDefault(el => el.TableName.Equals(tableName));
            // A new row of a standard table the package lacks (added with the row, as by New
            // value) is edited against that table as it will be added.
            if (table == null && isNew && TableBase.SchemaStorage.Tables.ContainsKey(tableName))
                table = MsiTable.NewTable(msi.Msi, tableName, TableBase.SchemaStorage.Tables[tableName].NewColumns());
            if (table == null) return null;

            // In new-row mode this usually finds nothing, and the null row is then carried as the
            // view model's CurrentRow.
            MsiRow newRow = table.Rows.GetByKeys(id);

            // We don't have row to edit and this isn't new edit mode
            if (newRow == null && !isNew) return null;

            MsiColumn msiColumn = table.Columns.FirstOrDefault(col => col.ColumnName.Equals(fieldName));
            if (msiColumn == null) return null;

            // Value and OldValue start equal, read from the existing row's cell or empty for a new
            // row; Size is the content control's ActualWidth rounded by Convert.ToInt32, so 120.5
            // becomes 120 and 121.5 becomes 122.
            CellViewModelForTabs newviewModel = new CellViewModelForTabs
            {
                ColumnName = msiColumn.ColumnName,
                Type = msiColumn.DataType,
                IsRequired = msiColumn.ColumnInfo.IsRequired,
                Size = System.Convert.ToInt32(content.ActualWidth),
                Value = isNew ? string.Empty : table.Rows[table.Rows.IndexOf(newRow)][msiColumn.ColumnName],
                CanUse = true,
                SoftValidationColumnType = msiColumn.SoftValidationColumnType,
                LookupType = msiColumn.LookupType,
                IsKeyColumn = msiColumn.IsKeyColumn,
                CurrentRow = newRow,
                Table = table,
                OldValue = isNew ? string.Empty : table.Rows[table.Rows.IndexOf(newRow)][msiColumn.ColumnName]
            };
            // Without a package or lookup configuration, the view model just built is discarded
            // and null is returned.
            if(table.Msi == null) return null;
            if(table.Msi.LookupConfig == null) return null;
            // Setting Lookup type:
            Lookup.ConfigurationXmlStructure.MsiXmlColumn columnConfig = table.Msi.LookupConfig[table.TableName,
                                                                                                msiColumn.ColumnName];
            Lookup.LookupHelper lookupHelper = table.Msi.LookupHelper;
            // With no configuration entry for this column or no helper, the view model keeps the
            // column's own LookupType and has no lookup data.
            if (columnConfig != null && lookupHelper != null)
            {
                // If LookupHelper isn't ready we return value without any Lookup info
                // In that case column will work like free text column
                if (!lookupHelper.IsLoaded) return newviewModel;

                // ReSharper disable SwitchStatementMissingSomeCases
                newviewModel.LookupType = columnConfig.ColumnType;
                // Only three configured types add data, each only when its source is present: a
                // special lookup by type, a foreign-key lookup that needs References, and masked
                // attributes that need AttributeGroups; any other type only sets LookupType.
                switch (columnConfig.ColumnType)
                {
                    case Lookup.ConfigurationXmlStructure.MsiXmlColumnType.SpecialLookup:
                        newviewModel.SpecialLookupType = columnConfig.SpecialLookupType;
                        newviewModel.SpecialLookup =
                            lookupHelper.SpecialLookupStorage[newviewModel.SpecialLookupType];
                        break;
                    case Lookup.ConfigurationXmlStructure.MsiXmlColumnType.ForeignKey:
                        if (columnConfig.References == null) break;
                        newviewModel.Lookup = lookupHelper.LookupStorage[table.TableName, columnConfig];
                        break;
                    case Lookup.ConfigurationXmlStructure.MsiXmlColumnType.Masked:
                        if (columnConfig.AttributeGroups == null) break;
                        newviewModel.MaskedAttributes =
                            Lookup.LookupHelper.GenerateMaskedAttributesCollection(columnConfig.AttributeGroups);
                        break;
                }
                // ReSharper restore SwitchStatementMissingSomeCases
            }


            return newviewModel;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter,
                                    System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
