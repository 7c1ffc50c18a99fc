using System.Collections.Generic;
using System.Linq;
using Tordadex.MsiEditor.Lookup.ConfigurationXmlStructure;
using Tordadex.MsiEditor.UndoRedo;

namespace Tordadex.MsiEditor.Lookup.LookupMaps
{
    /// <summary>
    /// Builds and runs the operations of the trees: a key renamed with the rows that refer to it,
    /// rows deleted with the rows that depend on them. Which columns refer to which table comes
    /// from the lookup configuration.
    /// </summary>
    internal static class LinkedRowsOperations
    {
        /// <summary>
        /// Edits that rename the key <paramref name="oldKey"/> of <paramref name="tableName"/>:
        /// the row itself, each row whose configured foreign key holds it and, when
        /// <paramref name="formattedPrefix"/> is given, each formatted text that names it as
        /// "[prefix key]".
        /// </summary>
        public static List<BaseUndoRedo> RenameKey(LookupMaps maps, string tableName, string oldKey, string newKey, string formattedPrefix)
        {
            var operations = new List<BaseUndoRedo>();
            MsiTable table = maps.Msi.Tables[tableName];
            MsiRow row = table == null ? null : table.Rows.GetByKeys(oldKey);
            if (row == null)
            {
                return operations;
            }

            operations.Add(new EditCellOperation(row, table.KeyColumns[0], oldKey, newKey));
            foreach (MsiXmlColumn reference in maps.Config.ColumnsReferring(tableName))
            {
                MsiColumn column;
                foreach (MsiRow referring in RowsOf(maps, reference, out column).Where(candidate => Equals(candidate[column.IndexOf], oldKey)))
                {
                    operations.Add(new EditCellOperation(referring, column, oldKey, newKey));
                }
            }

            if (formattedPrefix != null)
            {
                string oldText = "[" + formattedPrefix + oldKey + "]";
                string newText = "[" + formattedPrefix + newKey + "]";
                foreach (MsiXmlColumn formatted in maps.Config.Columns.Where(candidate => candidate.ColumnType == MsiXmlColumnType.Formatted))
                {
                    MsiColumn column;
                    foreach (MsiRow referring in RowsOf(maps, formatted, out column))
                    {
                        string text = referring[column.IndexOf] as string;
                        if (text != null && text.Contains(oldText))
                        {
                            operations.Add(new EditCellOperation(referring, column, text, text.Replace(oldText, newText)));
                        }
                    }
                }
            }

            return operations;
        }

        /// <summary>
        /// Deletions of <paramref name="rows"/> and of the rows that depend on them: rows whose
        /// configured foreign key holds a deleted key in a required column or in a column of the
        /// same table (a parent), and so on. One operation a table.
        /// </summary>
        public static List<BaseUndoRedo> DeleteRows(LookupMaps maps, IEnumerable<MsiRow> rows)
        {
            var deleted = new List<MsiRow>();
            var seen = new HashSet<MsiRow>();
            var queue = new Queue<MsiRow>(rows);
            while (queue.Count > 0)
            {
                MsiRow row = queue.Dequeue();
                if (!seen.Add(row))
                {
                    continue;
                }

                deleted.Add(row);
                string tableName = row.Table.TableName;
                object key = row.Keys[0];
                foreach (MsiXmlColumn reference in maps.Config.ColumnsReferring(tableName))
                {
                    MsiColumn column;
                    IEnumerable<MsiRow> candidates = RowsOf(maps, reference, out column);
                    if (column != null && (column.ColumnInfo.IsRequired || reference.Table == tableName))
                    {
                        foreach (MsiRow dependent in candidates.Where(candidate => Equals(candidate[column.IndexOf], key)))
                        {
                            queue.Enqueue(dependent);
                        }
                    }
                }
            }

            return deleted.GroupBy(row => row.Table).Select(group => (BaseUndoRedo)new DeleteRowOperation(group)).ToList();
        }

        /// <summary>
        /// Registers <paramref name="operations"/> in the history as one group and does them; then
        /// selects the item at
        /// <paramref name="pathToSelect"/> in the tree of <paramref name="treeItemType"/>.
        /// </summary>
        public static void Run(LookupMaps maps, List<BaseUndoRedo> operations, string description, string tableName, string pathToSelect, TreeItemType treeItemType)
        {
            if (operations.Count == 0)
            {
                return;
            }

            Msi msi = maps.Msi;
            var group = new GroupOperation(operations, msi, description, tableName, operations.Select(operation => operation.Description).ToList());
            msi.UndoRedoHistory.Do(group);
            group.Do();

            TreeItemBase item = pathToSelect == null ? null : TreeItemBase.FindTreeItem(msi.LookupMaps.TreeOf(treeItemType), pathToSelect);
            if (item != null)
            {
                group.SetTreeItemToSelect(item);
            }
        }

        /// <summary>
        /// The rows (not deleted) of the configured column's table, with the column; none when
        /// the package lacks the table or the column.
        /// </summary>
        private static IEnumerable<MsiRow> RowsOf(LookupMaps maps, MsiXmlColumn configured, out MsiColumn column)
        {
            MsiTable table = maps.Msi.Tables[configured.Table];
            column = table == null ? null : table.Columns[configured.Name];
            return column == null ? Enumerable.Empty<MsiRow>() : maps.LiveRows(configured.Table);
        }
    }
}
