/*
 * Writes the package's in-memory changes into the open package through Execute. First it drops
 * removed tables the file holds. Then, for each table whose rows were read, it creates the table
 * if the file lacks it and writes the rows. Last it writes the streams. Rows of tables not yet
 * read are left as the package has them. Names go in backquotes and values go as parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// Writes the changes kept in memory into the open package with SQL, values always as
    /// parameters: dropped and added tables, deleted, changed and new rows, binary cells.
    /// </summary>
    internal class MsiWriter
    {
        private readonly Msi msi;

        public MsiWriter(Msi msi)
        {
            this.msi = msi;
        }

        public static string CreateTableSql(string tableName, IEnumerable<MsiColumn> columns)
        {
            List<MsiColumn> list = columns.ToList();
            return string.Format(
                "CREATE TABLE `{0}` ({1} PRIMARY KEY {2})",
                tableName,
                string.Join(", ", list.Select(column => string.Format("`{0}` {1}", column.ColumnName, ColumnSql(column.ColumnInfo.Definition)))),
                string.Join(", ", list.Where(column => column.IsKeyColumn).Select(column => "`" + column.ColumnName + "`")));
        }

        public void Write(IEnumerable<MsiTable> removedTables)
        {
            // A table added in the editor and removed before saving is not in the file, so nothing
            // is dropped for it.
            foreach (MsiTable table in removedTables.Where(table => table.IsInDatabase))
            {
                this.msi.Execute(string.Format("DROP TABLE `{0}`", table.TableName));
            }

            foreach (MsiTable table in this.msi.Tables.Where(table => !table.IsTableloading))
            {
                if (!table.IsInDatabase)
                {
                    this.msi.Execute(CreateTableSql(table.TableName, table.Columns));
                }

                this.WriteRows(table);
            }

            this.msi.WriteStreams();
        }

        private static string ColumnSql(string definition)
        {
            char kind = char.ToLowerInvariant(definition[0]);
            string size = definition.Substring(1);
            // A lowercase first letter means NOT NULL: "s72" gives CHAR(72) NOT NULL, "I2" gives
            // SHORT, "i4" gives LONG NOT NULL, "L0" gives LONGCHAR LOCALIZABLE and "v0" gives
            // OBJECT NOT NULL.
            string type = kind == 'i' ? (size == "2" ? "SHORT" : "LONG") : kind == 'v' ? "OBJECT" : size == "0" ? "LONGCHAR" : "CHAR(" + size + ")";
            return type + (char.IsLower(definition[0]) ? " NOT NULL" : string.Empty) + (kind == 'l' ? " LOCALIZABLE" : string.Empty);
        }

        private static string Names(IEnumerable<MsiColumn> columns, string separator, string suffix)
        {
            return string.Join(separator, columns.Select(column => "`" + column.ColumnName + "`" + suffix));
        }

        private void WriteRows(MsiTable table)
        {
            List<MsiRow> rows = table.Rows.ToList();
            var reinserted = new List<MsiRow>();
            // For key columns A and B this is "`A` = ? AND `B` = ?", filled below with the row's
            // original keys.
            string keyCondition = Names(table.KeyColumns, " AND ", " = ?");
            foreach (MsiRow row in rows.Where(row => row.RowState == MsiRowState.Deleted || row.RowState == MsiRowState.Modified))
            {
                object[] originalKeys = row.KeyValues(row.OriginalValues);
                // Keys are compared value by value with Equals. A key change or a new stream file
                // means the row is deleted and inserted again rather than updated.
                bool keysChanged = !originalKeys.SequenceEqual(row.Keys);
                bool streamChanged = table.Columns.Any(column => row[column.IndexOf] is MsiBinary && ((MsiBinary)row[column.IndexOf]).FilePath != null);
                // A changed row that kept its keys and has no new stream file gets one UPDATE of
                // just the differing columns. The parameters are the new values, then the original
                // keys, in the order of the ? marks.
                if (row.RowState == MsiRowState.Modified && !keysChanged && !streamChanged)
                {
                    List<MsiColumn> changed = table.Columns.Where(column => !Equals(row.OriginalValues[column.IndexOf], row[column.IndexOf])).ToList();
                    if (changed.Count > 0)
                    {
                        this.msi.Execute(
                            string.Format("UPDATE `{0}` SET {1} WHERE {2}", table.TableName, Names(changed, ", ", " = ?"), keyCondition),
                            changed.Select(column => row[column.IndexOf]).Concat(originalKeys).ToArray());
                    }

                    continue;
                }

                // The row goes in again, or an undo may bring the deleted row back: streams that
                // stay as they are in the package are kept in files first.
                foreach (MsiColumn column in table.Columns.Where(column => row[column.IndexOf] is MsiBinary && ((MsiBinary)row[column.IndexOf]).FilePath == null))
                {
                    string file = Path.Combine(this.msi.TempFolder, Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(this.msi.TempFolder);
                    // The stream is read under the original keys, before the DELETE below removes
                    // that record.
                    File.WriteAllBytes(file, this.msi.ReadStream(table, originalKeys, column));
                    row.Values[column.IndexOf] = new MsiBinary { FilePath = file, Size = ((MsiBinary)row[column.IndexOf]).Size };
                }

                // Changed rows go in again below; deleted rows end with the DELETE.
                if (row.RowState == MsiRowState.Modified)
                {
                    reinserted.Add(row);
                }

                this.msi.Execute(string.Format("DELETE FROM `{0}` WHERE {1}", table.TableName, keyCondition), originalKeys);
            }

            string insert = string.Format(
                "INSERT INTO `{0}` ({1}) VALUES ({2})",
                table.TableName,
                Names(table.Columns, ", ", string.Empty),
                string.Join(", ", table.Columns.Select(column => "?")));
            // Inserts follow all deletes, so a reinserted row, or a new row that takes keys a
            // deleted row had, finds its keys free. Each insert passes every value in column
            // order.
            foreach (MsiRow row in rows.Where(row => row.RowState == MsiRowState.New).Concat(reinserted))
            {
                this.msi.Execute(insert, row.Values);
            }
        }
    }
}
