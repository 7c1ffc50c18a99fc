using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Tordadex.MsiEditor.Lookup.ConfigurationXmlStructure;
using Tordadex.MsiEditor.Validation;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// A row of a table: one value per column, DBNull for a null cell. A changed row keeps the
    /// values it had in the package until the package is saved.
    /// </summary>
    public class MsiRow
    {
        private static readonly Regex FormattedReference = new Regex(@"\[([#!$]?)([A-Za-z_][A-Za-z0-9_.]*)\]");
        private readonly Dictionary<int, StateFlags> cellStates = new Dictionary<int, StateFlags>();
        private readonly Dictionary<int, string> iceMessages = new Dictionary<int, string>();
        private object[] values;
        private object[] originalValues;

        /// <summary>
        /// Initializes a new row of <paramref name="table"/> with every cell null; it becomes part
        /// of the table when an operation adds it.
        /// </summary>
        public MsiRow(MsiTable table)
        {
            this.Table = table;
            this.values = Enumerable.Repeat((object)DBNull.Value, table.Columns.Count).ToArray();
            this.RowState = MsiRowState.New;
        }

        internal MsiRow(MsiTable table, object[] values)
        {
            this.Table = table;
            this.values = values;
            this.RowState = MsiRowState.NotChanged;
        }

        public MsiTable Table { get; private set; }

        public MsiRowState RowState { get; internal set; }

        /// <summary>
        /// Gets or sets whether the row is in its table's rows (a new row is not until it is added).
        /// </summary>
        internal bool IsAttached { get; set; }

        /// <summary>
        /// Gets the position of the row in its table, or -1.
        /// </summary>
        public int IndexOf
        {
            get { return this.Table.Rows.IndexOf(this); }
        }

        /// <summary>
        /// Gets the values of the key columns, in key order.
        /// </summary>
        public object[] Keys
        {
            get { return this.KeyValues(this.values); }
        }

        /// <summary>
        /// Gets the values the row had before one of its key cells was first changed (indexed
        /// like the columns), or null while no key cell was changed.
        /// </summary>
        public object OldKeyValue { get; private set; }

        /// <summary>
        /// Gets or sets whether an editor holds a value for this row that is not valid.
        /// </summary>
        public bool ErrorAvaliable { get; set; }

        public object this[int index]
        {
            get { return this.values[index]; }
        }

        public object this[string columnName]
        {
            get { return this.values[this.Column(columnName).IndexOf]; }
            set { this.SetValue(this.Column(columnName), value); }
        }

        /// <summary>
        /// Gets the values of the row as they are in the package.
        /// </summary>
        internal object[] OriginalValues
        {
            get { return this.originalValues ?? this.values; }
        }

        internal object[] Values
        {
            get { return this.values; }
        }

        /// <summary>
        /// The key text of a row with these key values: the values joined with ".".
        /// </summary>
        public static string GetDictionaryKey(object[] keyValues)
        {
            return string.Join(".", keyValues.Select(value => value == null ? string.Empty : value.ToString()));
        }

        public string GetDictionaryKey()
        {
            return GetDictionaryKey(this.Keys);
        }

        /// <summary>
        /// The rows this row refers to: through its foreign-key columns (from the lookup
        /// configuration) and, with <paramref name="withFormatted"/>, through the references in
        /// its formatted text ("[#file]", "[!file]", "[$component]", "[PROPERTY]", "[DIRECTORY]").
        /// </summary>
        public IEnumerable<MsiRowLink> GetLinkedRows(bool withFormatted)
        {
            var links = new List<MsiRowLink>();
            LookupConfig config = this.Table.Msi.LookupConfig;
            if (config == null)
            {
                return links;
            }

            foreach (MsiColumn column in this.Table.Columns)
            {
                MsiXmlColumn configured = config[this.Table.TableName, column.ColumnName];
                string value = this.values[column.IndexOf] is DBNull ? null : this.values[column.IndexOf].ToString();
                if (configured == null || value == null)
                {
                    continue;
                }

                foreach (MsiXmlReference reference in configured.References ?? new List<MsiXmlReference>())
                {
                    MsiRow target = this.Table.Msi.LiveRow(reference.Table, value);
                    if (target != null && target != this)
                    {
                        links.Add(new MsiRowLink(target, column.ColumnName, target.Table.KeyColumns[0].ColumnName, false));
                    }
                }

                if (withFormatted && configured.ColumnType == MsiXmlColumnType.Formatted)
                {
                    foreach (Match reference in FormattedReference.Matches(value))
                    {
                        foreach (string tableName in ReferencedTables(reference.Groups[1].Value))
                        {
                            MsiRow target = this.Table.Msi.LiveRow(tableName, reference.Groups[2].Value);
                            if (target != null)
                            {
                                links.Add(new MsiRowLink(target, column.ColumnName + ": " + reference.Value, target.Table.KeyColumns[0].ColumnName, true));
                            }
                        }
                    }
                }
            }

            return links;
        }

        /// <summary>
        /// The rows that refer to this row: through their foreign-key columns and, with
        /// <paramref name="withFormatted"/>, through references in their formatted text.
        /// </summary>
        public IEnumerable<MsiRowLink> GetReverseLinkedRows(bool withFormatted)
        {
            var links = new List<MsiRowLink>();
            LookupConfig config = this.Table.Msi.LookupConfig;
            if (config == null || this.Table.KeyColumns.Count == 0)
            {
                return links;
            }

            string key = this.values[this.Table.KeyColumns[0].IndexOf].ToString();
            string keyColumn = this.Table.KeyColumns[0].ColumnName;
            foreach (MsiXmlColumn configured in config.ColumnsReferring(this.Table.TableName))
            {
                MsiTable table = this.Table.Msi.Tables[configured.Table];
                MsiColumn column = table == null ? null : table.Columns[configured.Name];
                if (column != null)
                {
                    links.AddRange(table.Rows.Where(row => row != this && row.RowState != MsiRowState.Deleted && row[column.IndexOf].ToString() == key)
                        .Select(row => new MsiRowLink(row, keyColumn, column.ColumnName, false)));
                }
            }

            if (withFormatted)
            {
                string[] forms = ReferenceForms(this.Table.TableName, key);
                foreach (MsiXmlColumn configured in forms.Length == 0 ? Enumerable.Empty<MsiXmlColumn>() : config.Columns.Where(candidate => candidate.ColumnType == MsiXmlColumnType.Formatted))
                {
                    MsiTable table = this.Table.Msi.Tables[configured.Table];
                    MsiColumn column = table == null ? null : table.Columns[configured.Name];
                    if (column == null)
                    {
                        continue;
                    }

                    foreach (MsiRow row in table.Rows.Where(row => row.RowState != MsiRowState.Deleted))
                    {
                        string text = row[column.IndexOf] as string;
                        string form = text == null ? null : forms.FirstOrDefault(text.Contains);
                        if (form != null)
                        {
                            links.Add(new MsiRowLink(row, form, column.ColumnName, true));
                        }
                    }
                }
            }

            return links;
        }

        public void SetDataValidationError(string columnName, bool isError)
        {
            this.SetCellState(columnName, StateFlags.Invalid, isError);
        }

        /// <summary>
        /// Whether the cell is marked invalid, by the editors or by an ICE.
        /// </summary>
        public bool GetDataValidationError(string columnName)
        {
            return this.HasCellState(columnName, StateFlags.Invalid) || this.HasCellState(columnName, StateFlags.IceInvalid);
        }

        /// <summary>
        /// Whether the cell carries a warning, from an ICE or from the soft validation.
        /// </summary>
        public bool GetDataValidationWarning(string columnName)
        {
            return this.HasCellState(columnName, StateFlags.IceWarning) || this.HasCellState(columnName, StateFlags.SoftInvalid);
        }

        public void SetIceValidationError(string columnName, bool isError)
        {
            this.SetCellState(columnName, StateFlags.IceInvalid, isError);
        }

        public void SetIceValidationWarning(string columnName, bool isWarning)
        {
            this.SetCellState(columnName, StateFlags.IceWarning, isWarning);
        }

        public void SetSoftValidationError(string columnName, bool isError)
        {
            this.SetCellState(columnName, StateFlags.SoftInvalid, isError);
        }

        /// <summary>
        /// Marks the cell as changed or not.
        /// </summary>
        public void UpdateCellState(string columnName, bool isChanged)
        {
            this.SetCellState(columnName, StateFlags.Modified, isChanged);
        }

        /// <summary>
        /// The ICE messages about a cell, or null.
        /// </summary>
        internal string IceMessage(int index)
        {
            string message;
            return this.iceMessages.TryGetValue(index, out message) ? message : null;
        }

        /// <summary>
        /// Marks a cell with an ICE error or warning and adds the message to the cell's.
        /// </summary>
        internal void SetIceMark(string columnName, bool isError, string message)
        {
            int index = this.Column(columnName).IndexOf;
            this.SetCellState(index, isError ? StateFlags.IceInvalid : StateFlags.IceWarning, true);
            string previous = this.IceMessage(index);
            this.iceMessages[index] = previous == null ? message : previous + Environment.NewLine + message;
        }

        internal void ClearIceMarks()
        {
            this.iceMessages.Clear();
            foreach (int index in this.cellStates.Keys.ToList())
            {
                this.cellStates[index] &= ~(StateFlags.IceInvalid | StateFlags.IceWarning);
            }
        }

        internal bool HasCellState(string columnName, StateFlags flag)
        {
            MsiColumn column = this.Table.Columns[columnName];
            StateFlags state;
            return column != null && this.cellStates.TryGetValue(column.IndexOf, out state) && (state & flag) == flag;
        }

        /// <summary>
        /// Sets a cell; the value is converted to the column's type (text "" or null gives DBNull).
        /// The first change keeps the values of the package, and the row becomes Modified.
        /// </summary>
        internal void SetValue(MsiColumn column, object value)
        {
            value = Convert(column, value);
            int index = column.IndexOf;
            if (Equals(this.values[index], value))
            {
                return;
            }

            string oldKey = this.GetDictionaryKey();
            if (column.IsKeyColumn && this.OldKeyValue == null && this.RowState != MsiRowState.New)
            {
                this.OldKeyValue = this.values.Clone();
            }

            if (this.RowState == MsiRowState.NotChanged)
            {
                this.originalValues = (object[])this.values.Clone();
                this.RowState = MsiRowState.Modified;
            }

            this.values[index] = value;
            if (this.originalValues != null)
            {
                this.SetCellState(index, StateFlags.Modified, !Equals(this.originalValues[index], value));
                if (this.RowState == MsiRowState.Modified && this.values.SequenceEqual(this.originalValues))
                {
                    this.AcceptChanges();
                }
            }

            if (this.IsAttached)
            {
                if (column.IsKeyColumn)
                {
                    this.Table.Rows.ChangeKey(this, oldKey);
                }

                this.Table.OnRowChanged(this, column, MsiChangeType.RowChanged);
            }
        }

        /// <summary>
        /// Puts the values of the package back, or sets them all (for undo).
        /// </summary>
        internal void SetValues(object[] newValues, MsiRowState state)
        {
            string oldKey = this.GetDictionaryKey();
            if (this.originalValues == null && this.RowState != MsiRowState.New && !this.values.SequenceEqual(newValues))
            {
                // Going back past a save: the package holds the present values.
                this.originalValues = this.values;
            }

            if (this.RowState == MsiRowState.New)
            {
                // The package does not hold the row (it may have left at a save): it stays new.
                state = MsiRowState.New;
            }
            else if (state != MsiRowState.Deleted)
            {
                // The package holds the row: it is changed while its values differ from the package's.
                state = this.originalValues == null || this.originalValues.SequenceEqual(newValues) ? MsiRowState.NotChanged : MsiRowState.Modified;
            }

            this.values = (object[])newValues.Clone();
            this.RowState = state;
            if (state == MsiRowState.NotChanged)
            {
                this.AcceptChanges();
            }
            else if (this.originalValues != null)
            {
                for (int index = 0; index < this.values.Length; index++)
                {
                    this.SetCellState(index, StateFlags.Modified, !Equals(this.originalValues[index], this.values[index]));
                }
            }

            if (this.IsAttached)
            {
                this.Table.Rows.ChangeKey(this, oldKey);
                this.Table.OnRowChanged(this, null, MsiChangeType.RowChanged);
            }
        }

        /// <summary>
        /// Brings a deleted row back: it is changed while its values differ from the package's.
        /// </summary>
        internal void Undelete()
        {
            this.RowState = this.originalValues == null ? MsiRowState.NotChanged : MsiRowState.Modified;
        }

        /// <summary>
        /// The row now stands in the package as it is.
        /// </summary>
        internal void AcceptChanges()
        {
            this.originalValues = null;
            this.OldKeyValue = null;
            this.RowState = MsiRowState.NotChanged;
            foreach (int index in this.cellStates.Keys.ToList())
            {
                this.cellStates[index] &= ~StateFlags.Modified;
            }
        }

        internal object[] KeyValues(object[] rowValues)
        {
            return this.Table.KeyColumns.Select(column => rowValues[column.IndexOf]).ToArray();
        }

        /// <summary>
        /// The tables a formatted reference with this prefix can name.
        /// </summary>
        private static string[] ReferencedTables(string prefix)
        {
            return prefix == "#" || prefix == "!" ? new[] { "File" } : prefix == "$" ? new[] { "Component" } : new[] { "Property", "Directory" };
        }

        /// <summary>
        /// How formatted text names a row of <paramref name="tableName"/> with key
        /// <paramref name="key"/>.
        /// </summary>
        private static string[] ReferenceForms(string tableName, string key)
        {
            switch (tableName)
            {
                case "File": return new[] { "[#" + key + "]", "[!" + key + "]" };
                case "Component": return new[] { "[$" + key + "]" };
                case "Property":
                case "Directory": return new[] { "[" + key + "]" };
                default: return new string[0];
            }
        }

        internal static object Convert(MsiColumn column, object value)
        {
            if (value == null || value is DBNull || (value is string && (string)value == string.Empty))
            {
                return DBNull.Value;
            }

            if (column.DataType == typeof(MsiBinary) && !(value is MsiBinary))
            {
                throw new FormatException(string.Format("The column {0} holds binary data, not text.", column.ColumnName));
            }

            if (column.DataType == typeof(short) && !(value is short))
            {
                return System.Convert.ToInt16(value, CultureInfo.InvariantCulture);
            }

            if (column.DataType == typeof(int) && !(value is int))
            {
                return System.Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }

            if (column.DataType == typeof(string) && !(value is string))
            {
                return System.Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            return value;
        }

        private MsiColumn Column(string columnName)
        {
            MsiColumn column = this.Table.Columns[columnName];
            if (column == null)
            {
                throw new ArgumentException(string.Format("The table {0} has no column {1}.", this.Table.TableName, columnName), "columnName");
            }

            return column;
        }

        private void SetCellState(string columnName, StateFlags flag, bool isSet)
        {
            this.SetCellState(this.Column(columnName).IndexOf, flag, isSet);
        }

        private void SetCellState(int index, StateFlags flag, bool isSet)
        {
            StateFlags state;
            this.cellStates.TryGetValue(index, out state);
            this.cellStates[index] = isSet ? state | flag : state & ~flag;
        }
    }
}
