using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// The rows of a table as the grid shows them: each as an <see cref="MsiRowView"/> whose
    /// columns are named properties, passed through the column filters, and with the changed rows
    /// first while <see cref="SortedByChanges"/> is on. The list is built again after each change
    /// of the table.
    /// </summary>
    public class MsiTableView : IList, ITypedList
    {
        private readonly Dictionary<MsiRow, MsiRowView> rowViews = new Dictionary<MsiRow, MsiRowView>();
        private readonly object syncRoot = new object();
        private Dictionary<string, List<FilterItem>> filters = new Dictionary<string, List<FilterItem>>();
        private Dictionary<string, List<FilterItem>> filtersCheckedByUser;
        private List<MsiRowView> rows;

        public MsiTableView(MsiTable table)
        {
            this.Table = table;
            this.UpdatedWidth = new Dictionary<string, double>();
        }

        public MsiTable Table { get; private set; }

        public int Count
        {
            get { return this.Rows.Count; }
        }

        /// <summary>
        /// Gets whether the changed rows come first.
        /// </summary>
        public bool SortedByChanges { get; internal set; }

        /// <summary>
        /// Gets the column widths the user set, by column name.
        /// </summary>
        public Dictionary<string, double> UpdatedWidth { get; private set; }

        /// <summary>
        /// Gets whether the last column switched between decimal and hexadecimal shows hexadecimal.
        /// </summary>
        public bool TriggerShowHex { get; internal set; }

        /// <summary>
        /// Gets or sets whether showing this view should bring the tables tab to the front.
        /// </summary>
        public bool NeedToSelectTablesTab { get; set; }

        bool IList.IsReadOnly
        {
            get { return true; }
        }

        bool IList.IsFixedSize
        {
            get { return true; }
        }

        object ICollection.SyncRoot
        {
            get { return this.syncRoot; }
        }

        bool ICollection.IsSynchronized
        {
            get { return false; }
        }

        /// <summary>
        /// Gets whether a filter item is selected.
        /// </summary>
        internal bool HasFilters
        {
            get { return this.filters.Values.Any(items => items.Any(item => item.IsSelected)); }
        }

        /// <summary>
        /// Gets or sets the filter items by column name.
        /// </summary>
        internal Dictionary<string, List<FilterItem>> Filters
        {
            get
            {
                return this.filters.ToDictionary(pair => pair.Key, pair => pair.Value.ToList());
            }

            set
            {
                this.filters = value;
                this.Invalidate();
            }
        }

        private List<MsiRowView> Rows
        {
            get
            {
                lock (this.syncRoot)
                {
                    return this.rows ?? (this.rows = this.Build());
                }
            }
        }

        public object this[int index]
        {
            get { return this.Rows[index]; }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Adds an item to the filter of <paramref name="columnName"/>.
        /// </summary>
        public void AddFilter(FilterItem filterItem, string columnName)
        {
            List<FilterItem> items;
            if (!this.filters.TryGetValue(columnName, out items))
            {
                this.filters[columnName] = items = new List<FilterItem>();
            }

            items.Add(filterItem);
            this.Invalidate();
        }

        /// <summary>
        /// The filter of a column: an item for each text the column holds, selected where the
        /// filter selects it. Selecting or clearing items and showing the rows again filters them.
        /// </summary>
        public IList<FilterItem> GetFilterItems(string columnName)
        {
            MsiColumn column = this.Table.Columns[columnName];
            List<FilterItem> items;
            if (!this.filters.TryGetValue(columnName, out items))
            {
                this.filters[columnName] = items = new List<FilterItem>();
            }

            if (column != null)
            {
                items.AddRange(this.Table.Rows.ToList().Select(row => row[column.IndexOf].ToString()).Distinct()
                    .Where(text => items.All(item => item.Text != text)).Select(text => new FilterItem(text, FilterItemType.TextItem)).ToList());
                items.Sort((left, right) => string.Compare(left.Text, right.Text, StringComparison.CurrentCultureIgnoreCase));
            }

            this.Invalidate();
            return items;
        }

        public void RemoveFilters()
        {
            this.filters = new Dictionary<string, List<FilterItem>>();
            this.Invalidate();
        }

        /// <summary>
        /// Remembers the filters as the user set them.
        /// </summary>
        public void SaveCurrentFiltersCheckedByUser()
        {
            this.filtersCheckedByUser = this.Filters;
        }

        /// <summary>
        /// Puts back the filters remembered by <see cref="SaveCurrentFiltersCheckedByUser"/>.
        /// </summary>
        public void ApplyFiltersCheckedByUser()
        {
            if (this.filtersCheckedByUser != null)
            {
                this.Filters = this.filtersCheckedByUser.ToDictionary(pair => pair.Key, pair => pair.Value.ToList());
            }
        }

        /// <summary>
        /// The shown row whose key values have this text.
        /// </summary>
        /// <exception cref="ArgumentException">The number of keys does not fit the table.</exception>
        public MsiRowView GetRowView(string[] keys)
        {
            if (keys.Length != this.Table.KeyColumns.Count)
            {
                throw new ArgumentException("The number of keys does not fit the table.", "keys");
            }

            return this.Rows.FirstOrDefault(view => HasKeys(view.Row, keys));
        }

        /// <summary>
        /// The row at <paramref name="rowIndex"/> of the table when it has these keys, else the
        /// shown row that has them.
        /// </summary>
        public MsiRowView GetRowViewWithIndex(string[] keys, int rowIndex)
        {
            if (rowIndex < this.Table.Rows.Count && HasKeys(this.Table.Rows[rowIndex], keys))
            {
                MsiRowView view = this.GetRowView(this.Table.Rows[rowIndex]);
                if (view.IndexOf >= 0)
                {
                    return view;
                }
            }

            return this.GetRowView(keys);
        }

        public IEnumerator GetEnumerator()
        {
            return this.Rows.GetEnumerator();
        }

        public bool Contains(object value)
        {
            return this.Rows.Contains(value as MsiRowView);
        }

        public int IndexOf(object value)
        {
            return this.Rows.IndexOf(value as MsiRowView);
        }

        int IList.Add(object value)
        {
            throw new NotSupportedException();
        }

        void IList.Clear()
        {
            throw new NotSupportedException();
        }

        void IList.Insert(int index, object value)
        {
            throw new NotSupportedException();
        }

        void IList.Remove(object value)
        {
            throw new NotSupportedException();
        }

        void IList.RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        void ICollection.CopyTo(Array array, int index)
        {
            ((ICollection)this.Rows).CopyTo(array, index);
        }

        public PropertyDescriptorCollection GetItemProperties(PropertyDescriptor[] listAccessors)
        {
            return new PropertyDescriptorCollection(this.Table.Columns.Select(column => (PropertyDescriptor)new MsiCellPropertyDescriptor(column.ColumnName)).ToArray());
        }

        public string GetListName(PropertyDescriptor[] listAccessors)
        {
            return this.Table.TableName;
        }

        /// <summary>
        /// The view of a row, the same object each time.
        /// </summary>
        internal MsiRowView GetRowView(MsiRow row)
        {
            lock (this.syncRoot)
            {
                MsiRowView view;
                if (!this.rowViews.TryGetValue(row, out view))
                {
                    this.rowViews[row] = view = new MsiRowView(this, row);
                }

                return view;
            }
        }

        /// <summary>
        /// The rows are built again when next read.
        /// </summary>
        internal void Invalidate()
        {
            lock (this.syncRoot)
            {
                this.rows = null;
            }
        }

        internal void SetSortedByChanges(bool sortedByChanges)
        {
            this.SortedByChanges = sortedByChanges;
            this.Invalidate();
        }

        private static bool HasKeys(MsiRow row, string[] keys)
        {
            object[] rowKeys = row.Keys;
            return rowKeys.Length == keys.Length && rowKeys.Select((key, index) => key.ToString() == keys[index]).All(match => match);
        }

        private List<MsiRowView> Build()
        {
            var active = this.filters.Where(pair => pair.Value.Any(item => item.IsSelected)).ToList();
            IEnumerable<MsiRow> shown = this.Table.Rows.ToList().Where(row => active.All(pair =>
            {
                MsiColumn column = this.Table.Columns[pair.Key];
                string text = column == null ? string.Empty : row[column.IndexOf].ToString();
                return pair.Value.Any(item => item.IsSelected && item.Text == text);
            }));
            if (this.SortedByChanges)
            {
                shown = shown.OrderBy(row => row.RowState == MsiRowState.NotChanged ? 1 : 0);
            }

            return shown.Select(this.GetRowView).ToList();
        }
    }
}
