using System;
using System.Linq;
using System.Xml.Serialization;

namespace Tordadex.MsiEditor.UndoRedo
{
    /// <summary>
    /// Sets one cell. Undo puts the row back as it was before (its values and state).
    /// </summary>
    public class EditCellOperation : BaseUndoRedo
    {
        private MsiRow row;
        private object[] valuesBefore;
        private MsiRowState stateBefore;

        public EditCellOperation()
        {
            this.Type = OperationType.UpdateCell;
            this.NeedToUpdateLookupStorage = true;
        }

        public EditCellOperation(MsiRow row, MsiColumn column, object oldValue, object newValue)
            : this()
        {
            this.row = row;
            this.Msi = row.Table.Msi;
            this.TableName = row.Table.TableName;
            this.ColumnName = column.ColumnName;
            this.OldValue = oldValue;
            this.NewValue = newValue;
            this.Keys = ToText(row.Keys);
            this.Description = string.Format("{0} [{1}]: '{2}' -> '{3}'", this.TableName, this.ColumnName, oldValue, newValue);
        }

        [XmlIgnore]
        public object OldValue { get; private set; }

        [XmlIgnore]
        public object NewValue { get; private set; }

        /// <summary>
        /// Gets or sets whether the lookups follow each change; a batch turns it off and updates
        /// them once.
        /// </summary>
        [XmlIgnore]
        public bool NeedToUpdateLookupStorage { get; set; }

        public string ColumnName { get; set; }

        /// <summary>
        /// Gets or sets the key texts of the row before the change.
        /// </summary>
        public string[] Keys { get; set; }

        public string OldText
        {
            get { return ToText(this.OldValue); }
            set { this.OldValue = value ?? (object)DBNull.Value; }
        }

        public string NewText
        {
            get { return ToText(this.NewValue); }
            set { this.NewValue = value ?? (object)DBNull.Value; }
        }

        public override void Do()
        {
            MsiRow target = this.Row(this.Keys);
            this.valuesBefore = (object[])target.Values.Clone();
            this.stateBefore = target.RowState;
            this.WithLookupUpdates(() => target.SetValue(target.Table.Columns[this.ColumnName], this.NewValue));
        }

        public override void Undo()
        {
            MsiRow target = this.Row(this.KeysAfter());
            if (this.valuesBefore != null)
            {
                this.WithLookupUpdates(() => target.SetValues(this.valuesBefore, this.stateBefore));
                this.valuesBefore = null;
            }
            else
            {
                this.WithLookupUpdates(() => target.SetValue(target.Table.Columns[this.ColumnName], this.OldValue));
            }
        }

        internal override void Bind(Msi msi)
        {
            base.Bind(msi);
            this.row = null;
        }

        internal override void Mark()
        {
            MsiRow target = this.Row(this.KeysAfter());
            if (target != null)
            {
                target.UpdateCellState(this.ColumnName, true);
            }
        }

        /// <summary>
        /// Runs the change; without <see cref="NeedToUpdateLookupStorage"/> the lookups keep it
        /// for a later update.
        /// </summary>
        private void WithLookupUpdates(Action change)
        {
            if (this.NeedToUpdateLookupStorage)
            {
                change();
                return;
            }

            this.Msi.SuspendLookupUpdatesDuring(change, false);
        }

        private MsiRow Row(string[] keys)
        {
            return this.row ?? (this.row = this.FindRow(this.TableName, keys));
        }

        /// <summary>
        /// The key texts of the row after the change.
        /// </summary>
        private string[] KeysAfter()
        {
            MsiTable table = this.Msi.Tables[this.TableName];
            MsiColumn column = table == null ? null : table.Columns[this.ColumnName];
            if (column == null || !column.IsKeyColumn)
            {
                return this.Keys;
            }

            string[] keys = this.Keys.ToArray();
            keys[table.KeyColumns.IndexOf(column)] = this.NewText;
            return keys;
        }
    }
}
