/*
 * Do and Undo both call Switch, with opposite flags. It adds the table only when the package has
 * no table of that name, and removes it only when the table under that name is this same instance,
 * so a repeat call or another table with that name is left alone.
 */
namespace Tordadex.MsiEditor.UndoRedo
{
    /// <summary>
    /// Adds a table to the package or takes one out; undo does the other.
    /// </summary>
    internal class TableOperation : BaseUndoRedo
    {
        private readonly MsiTable table;
        private readonly bool add;

        public TableOperation(MsiTable table, bool add)
        {
            this.table = table;
            this.add = add;
            this.Msi = table.Msi;
            // The name is read once, here, so Switch always looks up the name the table had when
            // the operation was made.
            this.TableName = table.TableName;
            this.Type = OperationType.CreateTable;
        }

        public override void Do()
        {
            this.Switch(this.add);
        }

        public override void Undo()
        {
            this.Switch(!this.add);
        }

        private void Switch(bool toAdd)
        {
            if (toAdd && this.Msi.Tables[this.TableName] == null)
            {
                this.Msi.AddTable(this.table);
            }
            else if (!toAdd && this.Msi.Tables[this.TableName] == this.table)
            {
                this.Msi.RemoveTable(this.table);
            }
        }
    }
}
