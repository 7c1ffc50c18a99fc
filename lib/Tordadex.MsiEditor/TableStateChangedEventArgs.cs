using System;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// A table changed its state (see <see cref="MsiTableState"/>).
    /// </summary>
    public class TableStateChangedEventArgs : EventArgs
    {
        public TableStateChangedEventArgs(MsiTable table, MsiTableState state)
        {
            this.Table = table;
            this.State = state;
        }

        public MsiTable Table { get; private set; }

        public MsiTableState State { get; private set; }
    }
}
