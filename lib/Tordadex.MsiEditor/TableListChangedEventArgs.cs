using System;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// A table was added to the list, or a row or cell of a listed table was updated.
    /// </summary>
    public class TableListChangedEventArgs : EventArgs
    {
        public TableListChangedEventArgs(MsiTable table, MsiRow row, string column, TableListChangeType changeType)
        {
            this.Table = table;
            this.Row = row;
            this.Column = column;
            this.ChangeType = changeType;
        }

        public MsiTable Table { get; private set; }

        public MsiRow Row { get; private set; }

        public string Column { get; private set; }

        public TableListChangeType ChangeType { get; private set; }
    }
}
