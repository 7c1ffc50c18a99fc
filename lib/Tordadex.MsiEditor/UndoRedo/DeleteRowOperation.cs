using System.Collections.Generic;
using System.Linq;

namespace Tordadex.MsiEditor.UndoRedo
{
    /// <summary>
    /// Deletes rows of one table (the grid's delete). A new row leaves the table; a row of the
    /// package is marked Deleted until the package is saved. Undo brings them back.
    /// </summary>
    public class DeleteRowOperation : BaseUndoRedo
    {
        private List<MsiRow> rows;
        private List<int> positions;

        public DeleteRowOperation()
        {
            this.Type = OperationType.DeleteRow;
        }

        public DeleteRowOperation(IEnumerable<MsiRow> rows)
            : this()
        {
            this.rows = rows.ToList();
            this.Msi = this.rows[0].Table.Msi;
            this.TableName = this.rows[0].Table.TableName;
            this.Values = this.rows.Select(row => ToText(row.Values)).ToList();
            this.Description = string.Format("{0}: delete {1} row(s)", this.TableName, this.rows.Count);
        }

        /// <summary>
        /// Gets or sets the values of the deleted rows as text, which bring them back when the
        /// package no longer has them.
        /// </summary>
        public List<string[]> Values { get; set; }

        public override void Do()
        {
            List<MsiRow> targets = this.Rows();
            this.positions = targets.Select(row => row.IndexOf).ToList();
            foreach (MsiRow row in targets)
            {
                row.Table.DeleteRow(row);
            }
        }

        public override void Undo()
        {
            List<MsiRow> targets = this.Rows();
            for (int index = targets.Count - 1; index >= 0; index--)
            {
                targets[index].Table.AddRow(targets[index], this.positions == null ? -1 : this.positions[index]);
            }
        }

        internal override void Bind(Msi msi)
        {
            base.Bind(msi);
            this.rows = null;
        }

        private List<MsiRow> Rows()
        {
            return this.rows ?? (this.rows = this.Values.Select(values => this.RowOf(this.TableName, values)).ToList());
        }
    }
}
