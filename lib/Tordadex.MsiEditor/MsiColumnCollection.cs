using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// The columns of a table, in table order, found by position or by name.
    /// </summary>
    public class MsiColumnCollection : IEnumerable<MsiColumn>
    {
        private readonly List<MsiColumn> columns;

        public MsiColumnCollection(IEnumerable<MsiColumn> columns)
        {
            this.columns = columns.ToList();
        }

        public int Count
        {
            get { return this.columns.Count; }
        }

        public MsiColumn this[int index]
        {
            get { return this.columns[index]; }
        }

        /// <summary>
        /// Gets the column of that name, or null.
        /// </summary>
        public MsiColumn this[string columnName]
        {
            get { return this.columns.FirstOrDefault(column => column.ColumnName == columnName); }
        }

        public int IndexOf(MsiColumn column)
        {
            return this.columns.IndexOf(column);
        }

        public IEnumerator<MsiColumn> GetEnumerator()
        {
            return this.columns.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
