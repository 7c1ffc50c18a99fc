/*
 * Adds a standard table to the package the first time Do runs, finding it by matching TableName
 * against the names of the MsiStandardTables values. A redo re-adds that same table object only
 * when the package has no table of that name. Undo removes it only while it is still the package's
 * table. Bind, for an operation read from a history file, takes the table of that name from the
 * open package.
 */
using System;
using System.Linq;
using Tordadex.MsiEditor.Lookup.MsiStandartTables;

namespace Tordadex.MsiEditor.UndoRedo
{
    /// <summary>
    /// Adds a standard table with its documented columns; undo takes it out again.
    /// </summary>
    public class AddPredefinedTableOperation : BaseUndoRedo
    {
        private MsiTable table;

        public AddPredefinedTableOperation()
        {
            this.Type = OperationType.CreateTable;
        }

        public AddPredefinedTableOperation(string tableName, Msi msi)
            : this()
        {
            this.TableName = tableName;
            this.Msi = msi;
            this.Description = string.Format("Create table '{0}'", tableName);
        }

        public override void Do()
        {
            if (this.table == null)
            {
                // First throws when no standard table carries this name.
                MsiStandardTables standardTable = Enum.GetValues(typeof(MsiStandardTables)).Cast<MsiStandardTables>().First(value => value.GetTableName() == this.TableName);
                this.table = this.Msi.AddPredefinedTable(standardTable);
            }
            else if (this.Msi.Tables[this.TableName] == null)
            {
                this.Msi.AddTable(this.table);
            }
        }

        public override void Undo()
        {
            // The identity check leaves alone a table of the same name that another operation put
            // in its place.
            if (this.table != null && this.Msi.Tables[this.TableName] == this.table)
            {
                this.Msi.RemoveTable(this.table);
            }
        }

        internal override void Bind(Msi msi)
        {
            base.Bind(msi);
            // Null when the open package lacks the table, so the next Do builds it afresh.
            this.table = msi.Tables[this.TableName];
        }
    }
}
