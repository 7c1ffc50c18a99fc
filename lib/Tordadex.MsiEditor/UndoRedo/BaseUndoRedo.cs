using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Tordadex.MsiEditor.UndoRedo
{
    /// <summary>
    /// An operation on a package that can be undone. <see cref="Do"/> applies it,
    /// <see cref="Undo"/> takes it back; <see cref="UndoRedoHistory"/> keeps the order. Operations
    /// are written to the history file (.mopr) with XmlSerializer: what they need to find their
    /// rows again is kept in public properties, the package objects are not.
    /// </summary>
    [XmlInclude(typeof(EditCellOperation))]
    [XmlInclude(typeof(AddRowOperation))]
    [XmlInclude(typeof(DeleteRowOperation))]
    [XmlInclude(typeof(GroupOperation))]
    [XmlInclude(typeof(ReplaceAllOperation))]
    [XmlInclude(typeof(EditSummaryInfoOperation))]
    [XmlInclude(typeof(AddPredefinedTableOperation))]
    [XmlInclude(typeof(PasteTableOperation))]
    [XmlInclude(typeof(TransformOperation))]
    [XmlInclude(typeof(ImportRegFileOperation))]
    [XmlInclude(typeof(AddFilesOperation))]
    public class BaseUndoRedo
    {
        /// <summary>
        /// Gets or sets the table the operation changes, shown in the history.
        /// </summary>
        public string TableName { get; set; }

        /// <summary>
        /// Gets or sets the text shown for the operation in the history.
        /// </summary>
        public string Description { get; set; }

        public OperationType Type { get; set; }

        /// <summary>
        /// Gets or sets the package the operation works on.
        /// </summary>
        [XmlIgnore]
        public Msi Msi { get; set; }

        public virtual void Do()
        {
        }

        public virtual void Undo()
        {
        }

        /// <summary>
        /// Shows the result: the package selects the operation's table.
        /// </summary>
        public virtual void View()
        {
            MsiTable table = this.Msi == null ? null : this.Msi.Tables[this.TableName];
            if (table != null)
            {
                this.Msi.SelectMsiTable(table, null, null);
            }
        }

        /// <summary>
        /// Binds an operation read from a history file to the open package.
        /// </summary>
        internal virtual void Bind(Msi msi)
        {
            this.Msi = msi;
        }

        /// <summary>
        /// Marks the cells that the operation changed, for a history whose changes are in the
        /// package already.
        /// </summary>
        internal virtual void Mark()
        {
        }

        /// <summary>
        /// Binds operations, such as the sub-operations of an operation made of several.
        /// </summary>
        internal static void BindAll(IEnumerable<BaseUndoRedo> operations, Msi msi)
        {
            foreach (BaseUndoRedo operation in operations)
            {
                operation.Bind(msi);
            }
        }

        /// <summary>
        /// Marks the cells operations changed, such as the sub-operations of an operation made of
        /// several.
        /// </summary>
        internal static void MarkAll(IEnumerable<BaseUndoRedo> operations)
        {
            foreach (BaseUndoRedo operation in operations)
            {
                operation.Mark();
            }
        }

        /// <summary>
        /// A value as the history file keeps it: text, null for a null (or binary) cell.
        /// </summary>
        protected static string ToText(object value)
        {
            return value == null || value is DBNull || value is MsiBinary ? null : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        protected static string[] ToText(object[] values)
        {
            return values.Select(ToText).ToArray();
        }

        /// <summary>
        /// The row of <paramref name="tableName"/> with these key texts.
        /// </summary>
        protected MsiRow FindRow(string tableName, string[] keys)
        {
            MsiTable table = this.Msi.Tables[tableName];
            if (table == null)
            {
                return null;
            }

            table.Load();
            return table.Rows.GetByKeys(MsiRow.GetDictionaryKey(keys.Select(key => (object)key ?? string.Empty).ToArray()));
        }

        /// <summary>
        /// The row of <paramref name="tableName"/> with the keys of these value texts, or a new
        /// row with the values when the table has none.
        /// </summary>
        protected MsiRow RowOf(string tableName, string[] values)
        {
            MsiTable table = this.Msi.Tables[tableName];
            MsiRow row = this.FindRow(tableName, table.KeyColumns.Select(column => values[column.IndexOf]).ToArray());
            if (row == null)
            {
                row = table.NewRow();
                foreach (MsiColumn column in table.Columns)
                {
                    row.SetValue(column, values[column.IndexOf]);
                }
            }

            return row;
        }
    }
}
