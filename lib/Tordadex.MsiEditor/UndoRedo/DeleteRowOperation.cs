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
        private List<KeyValuePair<int, MsiRowState>> before;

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
            this.Keys = this.rows.Select(row => ToText(row.Keys)).ToList();
            this.Description = string.Format("{0}: delete {1} row(s)", this.TableName, this.rows.Count);
        }

        /// <summary>
        /// Gets or sets the key texts of the deleted rows.
        /// </summary>
        public List<string[]> Keys { get; set; }

        public override void Do()
        {
            List<MsiRow> targets = this.Rows();
            this.before = targets.Select(row => new KeyValuePair<int, MsiRowState>(row.IndexOf, row.RowState)).ToList();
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
                MsiRow row = targets[index];
                if (!row.IsAttached)
                {
                    row.Table.AddRow(row, this.before[index].Key);
                }
                else
                {
                    row.RowState = this.before == null ? MsiRowState.NotChanged : this.before[index].Value;
                    row.Table.OnRowChanged(row, null, MsiChangeType.RowChanged);
                }
            }
        }

        internal override void Bind(Msi msi)
        {
            base.Bind(msi);
            this.rows = null;
        }

        private List<MsiRow> Rows()
        {
            return this.rows ?? (this.rows = this.Keys.Select(keys => this.FindRow(this.TableName, keys)).Where(row => row != null).ToList());
        }
    }
}
