/*
 * Builds, without applying them, the operations that would turn the current package into the
 * target. Compare walks the target's tables and pairs each with the current table of the same
 * name, or with a new table whose creation becomes the first operation for it. CompareRows then
 * matches rows by key over the columns both tables share, and streams are compared by their bytes.
 * Tables found only in the current package become drop operations at the end of the list.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tordadex.MsiEditor.UndoRedo;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// The row comparison of two packages, as operations that turn the first into the second:
    /// added and dropped tables, added, deleted and changed rows. Used by comparing and by
    /// transforms.
    /// </summary>
    internal static class MsiComparer
    {
        public static List<BaseUndoRedo> Compare(Msi current, Msi target)
        {
            var operations = new List<BaseUndoRedo>();
            foreach (MsiTable targetTable in target.Tables)
            {
                targetTable.Load();
                MsiTable table = current.Tables[targetTable.TableName];
                if (table == null)
                {
                    // The new table gets copies of the target's column definitions, with the same
                    // names, info, positions and key flags, so it can hold every target value.
                    table = MsiTable.NewTable(current, targetTable.TableName, targetTable.Columns.Select(column => new MsiColumn(column.ColumnName, column.ColumnInfo, column.IndexOf, column.IsKeyColumn)));
                    operations.Add(new TableOperation(table, true));
                }

                table.Load();
                CompareRows(current, table, target, targetTable, operations);
            }

            foreach (MsiTable table in current.Tables.Where(table => target.Tables[table.TableName] == null).ToList())
            {
                operations.Add(new TableOperation(table, false));
            }

            return operations;
        }

        private static void CompareRows(Msi current, MsiTable table, Msi target, MsiTable targetTable, List<BaseUndoRedo> operations)
        {
            // Only columns present by name in both tables are compared or copied; a column the
            // target lacks keeps its current values, and one only the target has is ignored.
            List<MsiColumn> columns = table.Columns.Where(column => targetTable.Columns[column.ColumnName] != null).ToList();
            var targetKeys = new HashSet<string>();
            foreach (MsiRow targetRow in targetTable.Rows)
            {
                string key = targetRow.GetDictionaryKey();
                targetKeys.Add(key);
                MsiRow row = table.Rows.GetByKeys(key);
                // A row already marked Deleted in the current table counts as missing, so the
                // target's row is added as a new row instead of edited.
                if (row == null || row.RowState == MsiRowState.Deleted)
                {
                    MsiRow added = table.NewRow();
                    foreach (MsiColumn column in columns)
                    {
                        added.SetValue(column, Value(current, target, targetRow, targetTable.Columns[column.ColumnName]));
                    }

                    operations.Add(new AddRowOperation(added));
                    continue;
                }

                foreach (MsiColumn column in columns)
                {
                    MsiColumn targetColumn = targetTable.Columns[column.ColumnName];
                    if (!SameValue(current, row, column, target, targetRow, targetColumn))
                    {
                        operations.Add(new EditCellOperation(row, column, row[column.IndexOf], Value(current, target, targetRow, targetColumn)));
                    }
                }
            }

            // Rows not yet marked Deleted whose key never appeared among the target's keys are
            // gathered into a single delete operation, and none is added when there are no such
            // rows.
            List<MsiRow> deleted = table.Rows.Where(row => row.RowState != MsiRowState.Deleted && !targetKeys.Contains(row.GetDictionaryKey())).ToList();
            if (deleted.Count > 0)
            {
                operations.Add(new DeleteRowOperation(deleted));
            }
        }

        /// <summary>
        /// A cell of the target as a value of the current package; a stream is kept in a file of
        /// the current package's temporary folder.
        /// </summary>
        private static object Value(Msi current, Msi target, MsiRow targetRow, MsiColumn targetColumn)
        {
            var binary = targetRow[targetColumn.IndexOf] as MsiBinary;
            if (binary == null)
            {
                return targetRow[targetColumn.IndexOf];
            }

            // The target's stream bytes are written to a fresh temporary file of the current
            // package, and the returned value points at that file with the target's size.
            string file = current.NewTempFile(".bin");
            File.WriteAllBytes(file, target.ReadBinary(targetRow, targetColumn));
            return new MsiBinary { FilePath = file, Size = binary.Size };
        }

        private static bool SameValue(Msi current, MsiRow row, MsiColumn column, Msi target, MsiRow targetRow, MsiColumn targetColumn)
        {
            object value = row[column.IndexOf];
            object targetValue = targetRow[targetColumn.IndexOf];
            if (value is MsiBinary && targetValue is MsiBinary)
            {
                // Two streams are read whole and compared byte by byte; a stream against a
                // non-stream value is compared with Equals below.
                return current.ReadBinary(row, column).SequenceEqual(target.ReadBinary(targetRow, targetColumn));
            }

            return Equals(value, targetValue);
        }
    }
}
