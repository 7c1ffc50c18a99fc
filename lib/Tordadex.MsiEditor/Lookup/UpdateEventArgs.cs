using System;

namespace Tordadex.MsiEditor.Lookup
{
    /// <summary>
    /// Tells which table's change brought the lookups up to date, and whether a tree was built
    /// anew (otherwise its items were updated in place).
    /// </summary>
    public class UpdateEventArgs : EventArgs
    {
        public UpdateEventArgs(string tableName, bool rebuildTree)
        {
            this.TableName = tableName;
            this.RebuildTree = rebuildTree;
        }

        public string TableName { get; private set; }

        public bool RebuildTree { get; private set; }
    }
}
