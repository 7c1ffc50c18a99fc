using System;
using System.Collections.Generic;
using Tordadex.MsiEditor.UndoRedo;
using Tordadex.MsiEditor.Validation;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// A cell as the grid shows it. Setting <see cref="Value"/> changes the row.
    /// </summary>
    public class MsiCellView : IComparable
    {
        internal MsiCellView(MsiRowView rowView, MsiColumn column)
        {
            this.RowView = rowView;
            this.Column = column;
        }

        public MsiRowView RowView { get; private set; }

        public MsiColumn Column { get; private set; }

        public string ColumnName
        {
            get { return this.Column.ColumnName; }
        }

        public object Value
        {
            get { return this.RowView.Row[this.Column.IndexOf]; }
            set
            {
                // An edit of the grid is an operation of the package's history; in a custom table it
                // is an edit of the real row.
                MsiRow row = this.RowView.Row;
                var customTable = row.Table as MsiCustomTable;
                if (customTable != null)
                {
                    customTable.Edit(row, this.Column, value);
                    return;
                }

                object newValue = MsiRow.Convert(this.Column, value);
                if (!Equals(row[this.Column.IndexOf], newValue))
                {
                    var operation = new EditCellOperation(row, this.Column, row[this.Column.IndexOf], newValue);
                    row.Table.UndoRedoHistory.Do(operation);
                    operation.Do();
                }
            }
        }

        /// <summary>
        /// Gets the value the cell has in the package when the row was changed, else null.
        /// </summary>
        public object OldValue
        {
            get
            {
                MsiRow row = this.RowView.Row;
                return row.RowState == MsiRowState.NotChanged || row.RowState == MsiRowState.New ? null : row.OriginalValues[this.Column.IndexOf];
            }
        }

        /// <summary>
        /// Gets or sets what the soft validation found for the cell.
        /// </summary>
        public string SoftValidationResult { get; set; }

        /// <summary>
        /// Gets the messages of the ICEs that reported the cell.
        /// </summary>
        public string IceValidationResult
        {
            get { return this.RowView.Row.IceMessage(this.Column.IndexOf); }
        }

        public bool CellState(StateFlags flag)
        {
            return this.RowView.Row.HasCellState(this.ColumnName, flag);
        }

        /// <summary>
        /// Orders cells by value (numbers by number, text without case), null first.
        /// </summary>
        public int CompareTo(object obj)
        {
            var other = obj as MsiCellView;
            if (other == null)
            {
                return 1;
            }

            object mine = this.Value;
            object theirs = other.Value;
            if (mine is DBNull || theirs is DBNull)
            {
                return (mine is DBNull ? 0 : 1) - (theirs is DBNull ? 0 : 1);
            }

            if (mine is IComparable && mine.GetType() == theirs.GetType() && !(mine is string))
            {
                return Comparer<object>.Default.Compare(mine, theirs);
            }

            return string.Compare(mine.ToString(), theirs.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString()
        {
            return this.Value.ToString();
        }
    }
}
