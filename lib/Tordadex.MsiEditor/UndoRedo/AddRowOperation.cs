namespace Tordadex.MsiEditor.UndoRedo
{
    /// <summary>
    /// Adds a row to its table; undo deletes it again.
    /// </summary>
    public class AddRowOperation : BaseUndoRedo
    {
        private MsiRow row;
        private MsiRowState stateBefore;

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
            MsiTable table = target.Table;
            this.Values = ToText(target.Values);
            if (!target.IsAttached)
            {
                table.AddRow(target);
            }
            else if (target.RowState == MsiRowState.Deleted)
            {
                target.RowState = this.stateBefore;
                table.OnRowChanged(target, null, MsiChangeType.RowChanged);
            }
        }

        public override void Undo()
        {
            MsiRow target = this.Row();
            this.stateBefore = target.RowState;
            target.Table.DeleteRow(target);
        }

        internal override void Bind(Msi msi)
        {
            base.Bind(msi);
            this.row = null;
        }

        internal override void Mark()
        {
            MsiRow target = this.Row();
            if (target != null)
            {
                foreach (MsiColumn column in target.Table.Columns)
                {
                    target.UpdateCellState(column.ColumnName, true);
                }
            }
        }

        private MsiRow Row()
        {
            if (this.row == null)
            {
                MsiTable table = this.Msi.Tables[this.TableName];
                string[] keys = new string[table.KeyColumns.Count];
                for (int index = 0; index < keys.Length; index++)
                {
                    keys[index] = this.Values[table.KeyColumns[index].IndexOf];
                }

                this.row = this.FindRow(this.TableName, keys);
                if (this.row == null)
                {
                    this.row = table.NewRow();
                    foreach (MsiColumn column in table.Columns)
                    {
                        this.row.SetValue(column, this.Values[column.IndexOf]);
                    }
                }
            }

            return this.row;
        }
    }
}
