using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// A row as the grid shows it: each column is a property named like the column whose value
    /// is the cell's <see cref="MsiCellView"/>, and <c>[column]</c> gives the same cell.
    /// </summary>
    public class MsiRowView : ICustomTypeDescriptor
    {
        private readonly Dictionary<int, MsiCellView> cells = new Dictionary<int, MsiCellView>();

        internal MsiRowView(MsiTableView tableView, MsiRow row)
        {
            this.TableView = tableView;
            this.Row = row;
        }

        public MsiRow Row { get; private set; }

        /// <summary>
        /// Gets the state of the row, Error while an editor holds a value for it that is not valid.
        /// </summary>
        public MsiRowState RowState
        {
            get { return this.Row.ErrorAvaliable ? MsiRowState.Error : this.Row.RowState; }
        }

        /// <summary>
        /// Gets the position of the row in its table view, or -1 when it is not shown.
        /// </summary>
        public int IndexOf
        {
            get { return this.TableView.IndexOf(this); }
        }

        /// <summary>
        /// Gets or sets the column the grid should move to; the grid clears it.
        /// </summary>
        public string SelectedColumn { get; set; }

        internal MsiTableView TableView { get; private set; }

        public MsiCellView this[int index]
        {
            get
            {
                lock (this.cells)
                {
                    MsiCellView cell;
                    if (!this.cells.TryGetValue(index, out cell))
                    {
                        this.cells[index] = cell = new MsiCellView(this, this.Row.Table.Columns[index]);
                    }

                    return cell;
                }
            }
        }

        public MsiCellView this[string columnName]
        {
            get
            {
                MsiColumn column = this.Row.Table.Columns[columnName];
                if (column == null)
                {
                    throw new ArgumentException(string.Format("The table {0} has no column {1}.", this.Row.Table.TableName, columnName), "columnName");
                }

                return this[column.IndexOf];
            }
        }

        public PropertyDescriptorCollection GetProperties()
        {
            return this.TableView.GetItemProperties(null);
        }

        public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            return this.GetProperties();
        }

        public object GetPropertyOwner(PropertyDescriptor pd)
        {
            return this;
        }

        public AttributeCollection GetAttributes()
        {
            return AttributeCollection.Empty;
        }

        public string GetClassName()
        {
            return typeof(MsiRowView).Name;
        }

        public string GetComponentName()
        {
            return null;
        }

        public TypeConverter GetConverter()
        {
            return null;
        }

        public EventDescriptor GetDefaultEvent()
        {
            return null;
        }

        public PropertyDescriptor GetDefaultProperty()
        {
            return null;
        }

        public object GetEditor(Type editorBaseType)
        {
            return null;
        }

        public EventDescriptorCollection GetEvents()
        {
            return EventDescriptorCollection.Empty;
        }

        public EventDescriptorCollection GetEvents(Attribute[] attributes)
        {
            return EventDescriptorCollection.Empty;
        }
    }

    /// <summary>
    /// A column of a row view as a property: its value is the row view's cell of that column.
    /// </summary>
    internal class MsiCellPropertyDescriptor : PropertyDescriptor
    {
        public MsiCellPropertyDescriptor(string columnName)
            : base(columnName, null)
        {
        }

        public override Type ComponentType
        {
            get { return typeof(MsiRowView); }
        }

        public override bool IsReadOnly
        {
            get { return true; }
        }

        public override Type PropertyType
        {
            get { return typeof(MsiCellView); }
        }

        public override object GetValue(object component)
        {
            var rowView = component as MsiRowView;
            return rowView == null || rowView.Row.Table.Columns[this.Name] == null ? null : rowView[this.Name];
        }

        public override bool CanResetValue(object component)
        {
            return false;
        }

        public override void ResetValue(object component)
        {
        }

        public override void SetValue(object component, object value)
        {
            throw new NotSupportedException();
        }

        public override bool ShouldSerializeValue(object component)
        {
            return false;
        }
    }
}
