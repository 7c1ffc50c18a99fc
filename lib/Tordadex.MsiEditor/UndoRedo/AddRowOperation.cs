/*
 * Adds a row on Do and deletes it on Undo, keeping its values as text in Values so a history file
 * can locate the row again. Row() resolves the row lazily: the object given to the constructor,
 * or, once Bind has cleared it, the table's row with the keys taken from Values, or else a new row
 * built from those values.
 */
namespace Tordadex.MsiEditor.UndoRedo
{
    /// <summary>
    /// Adds a row to its table; undo deletes it again.
    /// </summary>
    public class AddRowOperation : BaseUndoRedo
    {
        private MsiRow row;

        public AddRowOperation()
        {
            this.Type = OperationType.CreateRow;
        }

        public AddRowOperation(MsiRow row)
            : this()
        {
            this.row = row;
            this.Msi = row.Table.Msi;
            this.TableName = row.Table.TableName;
            this.Description = string.Format("{0}: add row '{1}'", this.TableName, row.GetDictionaryKey());
        }

        /// <summary>
        /// Gets or sets the values of the added row as text.
        /// </summary>
        public string[] Values { get; set; }

        public override void Do()
        {
            MsiRow target = this.Row();
            // Refreshed on each Do so the saved text matches the row just added; binary and null
            // cells are kept as null.
            this.Values = ToText(target.Values);
            target.Table.AddRow(target);
        }

        public override void Undo()
        {
            MsiRow target = this.Row();
            target.Table.DeleteRow(target);
        }

        internal override void Bind(Msi msi)
        {
            base.Bind(msi);
            // Dropping the object makes Row() look the row up in the newly bound package from
            // Values.
            this.row = null;
        }

        internal override void Mark()
        {
            MsiRow target = this.Row();
            if (target != null)
            {
                foreach (MsiColumn column in target.Table.Columns)
                {
                    // Every column is flagged, since the whole row is the change.
                    target.UpdateCellState(column.ColumnName, true);
                }
            }
        }

        private MsiRow Row()
        {
            // The result is cached, so Do, Undo and Mark all work on one row object.
            return this.row ?? (this.row = this.RowOf(this.TableName, this.Values));
        }
    }
}
