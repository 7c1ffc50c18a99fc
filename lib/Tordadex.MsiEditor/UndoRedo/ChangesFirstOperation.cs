/*
 * Flips whether a table's default view shows changed rows first, then refreshes the table's
 * layout. Do and Undo both invert the current flag rather than a stored one, so each reverses the
 * other only when calls alternate.
 */
namespace Tordadex.MsiEditor.UndoRedo
{
    /// <summary>
    /// Switches a table's view between its own order and changed rows first.
    /// </summary>
    public class ChangesFirstOperation : BaseUndoRedo
    {
        private readonly MsiTable table;

        public ChangesFirstOperation(MsiTable table)
        {
            this.table = table;
            this.Msi = table.Msi;
            this.TableName = table.TableName;
        }

        public override void Do()
        {
            this.Switch();
        }

        public override void Undo()
        {
            this.Switch();
        }

        private void Switch()
        {
            this.table.DefaultView.SetSortedByChanges(!this.table.DefaultView.SortedByChanges);
            this.table.UpdateLayout();
        }
    }
}
