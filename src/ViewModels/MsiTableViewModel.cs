namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Xml.Serialization;
    using Tordadex.Common.Logging;
    using Tordadex.MsiEditor.Lookup;
    using Tordadex.MsiEditor.Lookup.ConfigurationXmlStructure;
    using Tordadex.MsiEditor.UndoRedo;
    using Tordadex.MsiEditor.Validation;
    using Tordadex.MsiEditor.Wpf.Commands;
    using Tordadex.MsiEditor.Wpf.Configuration;
    using Tordadex.MsiEditor.Wpf.Controls;
    using Tordadex.MsiEditor.Wpf.Converters;
    using Tordadex.MsiEditor.Wpf.Notifications;
    using Tordadex.MsiEditor.Wpf.Views;

    /// <summary>
    /// The logic of a table grid (Views/msitableview.xaml): its selection, and the edits made
    /// from it — add, delete, revert, copy/cut/paste of cells, rows and the table, type-to-search
    /// and the sort by target path. Every change goes into the package's history as an operation.
    /// </summary>
    public class MsiTableViewModel : ViewModelBase
    {
        /// <summary>
        /// Keys typed within this many milliseconds of each other make one search pattern.
        /// </summary>
        private const double SearchKeyInterval = 1000;

        private readonly List<MsiRowView> selectedRows = new List<MsiRowView>();
        private MsiTable table;
        private MsiRowView selectedRowView;
        private DataGridCellInfo selectedCellView;
        private string searchPattern = string.Empty;
        private DateTime lastSearchKeyTime;

        public MsiTableViewModel()
        {
            this.InsertRowCommand = new Command(param => this.BuildNewRow(), param => this.CanAddRow());
            this.SortTargetPathCommand = new Command(param => this.SortTargetPath(param as ListSortDirection?));
        }

        /// <summary>
        /// Raised when the grid must end its edit and show the rows again.
        /// </summary>
        public event System.EventHandler Refresh;

        /// <summary>
        /// Raised when a pasted value does not fit its cell; the grid shows why and keeps the cell
        /// in edit.
        /// </summary>
        public event IncorrectCellEventHandler IncorrectCell;

        /// <summary>
        /// Raised with the new row (the sender) once the new-row editor was confirmed.
        /// </summary>
        public event EventHandler RowAdded;

        public MsiTable Table
        {
            get
            {
                return this.table;
            }

            set
            {
                this.table = value;
                this.selectedRows.Clear();
                this.SelectedRowView = null;
                this.SelectedCellView = default(DataGridCellInfo);
                this.OnPropertyChanged("Table");
            }
        }

        /// <summary>
        /// Gets or sets the command that shows or hides the empty tables (parameter: whether empty
        /// tables are shown); it runs after a delete empties the table.
        /// </summary>
        public ICommand HideTableCommand { get; set; }

        /// <summary>
        /// Gets the command that opens the new-row editor (the grid's Insert key).
        /// </summary>
        public ICommand InsertRowCommand { get; private set; }

        /// <summary>
        /// Gets the command that sorts the grid by target path (parameter: the direction).
        /// </summary>
        public ICommand SortTargetPathCommand { get; private set; }

        /// <summary>
        /// Gets the rows selected in the grid, which the grid keeps up to date.
        /// </summary>
        public IList<MsiRowView> SelectedRows
        {
            get { return this.selectedRows; }
        }

        public MsiRowView SelectedRowView
        {
            get
            {
                return this.selectedRowView;
            }

            set
            {
                this.selectedRowView = value;
                this.OnPropertyChanged("SelectedRowView");
            }
        }

        /// <summary>
        /// Gets or sets the grid's current cell.
        /// </summary>
        public DataGridCellInfo SelectedCellView
        {
            get
            {
                return this.selectedCellView;
            }

            set
            {
                this.selectedCellView = value;
                this.OnPropertyChanged("SelectedCellView");
                this.OnPropertyChanged("IsBinaryColumn");
            }
        }

        /// <summary>
        /// Gets whether the current cell is in a binary (stream) column.
        /// </summary>
        public bool IsBinaryColumn
        {
            get
            {
                MsiColumn column = this.SelectedColumn();
                return column != null && column.DataType == typeof(MsiBinary);
            }
        }

        /// <summary>
        /// Gets or sets whether a confirmed new row is only reported through
        /// <see cref="RowAdded"/> and not added to the table.
        /// </summary>
        public bool IsSkipAdd { get; set; }

        /// <summary>
        /// Opens the new-row editor; add row of the Edit menu.
        /// </summary>
        public void AddRowToTable()
        {
            this.BuildNewRow();
        }

        /// <summary>
        /// Opens the new-row editor, one field per column with the column's lookups. When it is
        /// confirmed the row is added to the table (an operation of the history) and reported
        /// through <see cref="RowAdded"/>.
        /// </summary>
        public void BuildNewRow()
        {
            if (!this.CanAddRow())
            {
                return;
            }

            var fields = new ObservableCollection<NewRowViewModel>();
            foreach (MsiColumn column in this.Table.Columns)
            {
                fields.Add(this.NewField(column, fields));
            }

            MsiRow row = null;
            var window = new NewRowWindow(fields, () => (row = this.ValidateNewRow(fields)) != null)
            {
                Title = this.Table.TableName,
                Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(item => item.IsActive) ?? GeneralConfig.MainWindow
            };
            if (window.ShowDialog() != true)
            {
                return;
            }

            if (!this.IsSkipAdd)
            {
                var operation = new AddRowOperation(row);
                this.Table.UndoRedoHistory.Do(operation);
                operation.Do();
                MsiRowView rowView = this.Table.DefaultView.GetRowView(row.Keys.Select(key => key.ToString()).ToArray());
                if (rowView != null && rowView.IndexOf >= 0)
                {
                    this.Table.SetCellFocus(rowView.IndexOf, 0);
                }
            }

            if (this.RowAdded != null)
            {
                this.RowAdded(row, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Deletes the selected rows (an operation of the history); a row already deleted is
        /// left. When the table shows no row afterwards, the table list is brought in line with
        /// <paramref name="parameter"/> (whether empty tables are shown).
        /// </summary>
        public void DeleteSelectedRowFromTable(object parameter)
        {
            List<MsiRow> rows = this.SelectedRowsInOrder().Select(rowView => rowView.Row).Where(row => row.RowState != MsiRowState.Deleted).ToList();
            if (rows.Count == 0)
            {
                return;
            }

            var operation = new DeleteRowOperation(rows);
            rows[0].Table.UndoRedoHistory.Do(operation);
            operation.Do();
            if (this.Table.DefaultView.Count == 0 && this.HideTableCommand != null)
            {
                this.HideTableCommand.Execute(parameter);
            }
        }

        /// <summary>
        /// Whether the current cell holds a changed value that can go back to the package's.
        /// </summary>
        public bool CanRevertCellChange()
        {
            MsiColumn column = this.SelectedColumn();
            if (column == null || this.SelectedRowView == null || this.Table.Msi.IsReadOnlyMode)
            {
                return false;
            }

            MsiRow row = this.SelectedRowView.Row;
            return row.RowState == MsiRowState.Modified && this.SelectedRowView[column.IndexOf].CellState(StateFlags.Modified);
        }

        /// <summary>
        /// Puts the package's value back into the current cell.
        /// </summary>
        public void RevertCellChange()
        {
            if (!this.CanRevertCellChange())
            {
                return;
            }

            MsiCellView cell = this.SelectedRowView[this.SelectedColumn().IndexOf];
            cell.Value = cell.OldValue;
            this.OnRefresh();
        }

        /// <summary>
        /// Copies the text of the current cell.
        /// </summary>
        public void CopyCell()
        {
            MsiColumn column = this.SelectedColumn();
            if (column == null || this.SelectedRowView == null)
            {
                return;
            }

            Clipboard.SetText(CellText(this.SelectedRowView.Row[column.IndexOf]));
        }

        /// <summary>
        /// Puts the clipboard text into the current cell. A text that does not fit the column, or
        /// that gives the row the key of another row, is not set: <see cref="IncorrectCell"/>
        /// tells the grid.
        /// </summary>
        public void PasteCell()
        {
            MsiColumn column = this.SelectedColumn();
            if (column == null || this.SelectedRowView == null)
            {
                return;
            }

            string text = Clipboard.GetText();
            MsiRow row = this.SelectedRowView.Row;
            string errorMessage;
            if (!ValidationHelper.CheckColumnTypes(text, column.DataType, out errorMessage, column.ColumnInfo.Size) || this.IsDuplicateKey(row, column, text))
            {
                if (this.IncorrectCell != null)
                {
                    this.IncorrectCell(new IncorrectCellTypeEventArgs(this.SelectedRowView.IndexOf, column.IndexOf, text) { rowR = row });
                }

                return;
            }

            this.SelectedRowView[column.IndexOf].Value = text;
            this.OnRefresh();
        }

        /// <summary>
        /// Copies the selected rows as text: a line per row, the cells separated by tabs.
        /// </summary>
        public void CopyRow()
        {
            List<MsiRowView> rows = this.SelectedRowsInOrder();
            if (rows.Count == 0)
            {
                return;
            }

            Clipboard.SetText(string.Join(Environment.NewLine, rows.Select(rowView => string.Join("\t", this.Table.Columns.Select(column => CellText(rowView.Row[column.IndexOf]))))));
        }

        /// <summary>
        /// Copies the selected rows and deletes them.
        /// </summary>
        public void CutRow()
        {
            this.CopyRow();
            this.DeleteSelectedRowFromTable(null);
        }

        /// <summary>
        /// Pastes rows copied as text into the table, as a paste of a table: a row whose key the
        /// table has takes the copied values, the others are added.
        /// </summary>
        public void PasteRow()
        {
            List<string[]> rows = Clipboard.GetText()
                .Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split('\t').Select(value => value.Length == 0 ? null : value).ToArray())
                .ToList();
            if (rows.Count == 0)
            {
                return;
            }

            this.Table.Load();
            var tableInfo = new MsiTableInfo(this.Table, Enumerable.Empty<MsiRow>()) { Rows = rows };
            var operation = new PasteTableOperation(tableInfo, this.Table.Msi, ToXml(tableInfo));
            operation.Do();
            operation.Initialize();
            this.OnRefresh();
        }

        /// <summary>
        /// Whether the table can be copied: a table of the package that is not a system table.
        /// </summary>
        public bool CanCopyTable()
        {
            return this.Table != null && !this.Table.IsSystem;
        }

        /// <summary>
        /// Copies the table (columns and rows) as <see cref="MsiTableInfo"/> XML, which the paste
        /// of a table reads.
        /// </summary>
        public void CopyTable()
        {
            try
            {
                this.Table.Load();
                Clipboard.SetText(ToXml(new MsiTableInfo(this.Table)));
            }
            catch (Exception exception)
            {
                Logger.Log(LogLevel.Error, exception, "Cannot copy the table {0}", this.Table.TableName);
                NotificationSupervisor.ShowCommonNotification(Properties.Resources.MessageTitleError, Properties.Resources.CannotCopyTableMessage, IconType.Error, false);
            }
        }

        /// <summary>
        /// Type-to-search: the keys typed in quick succession make a pattern, and the first row
        /// from the current one (from the next one for a new pattern) whose value in the current
        /// column starts with it becomes current.
        /// </summary>
        public void SearchByPattern(MsiDataGrid grid, string key)
        {
            DateTime now = DateTime.Now;
            this.searchPattern = (now - this.lastSearchKeyTime).TotalMilliseconds > SearchKeyInterval ? key : this.searchPattern + key;
            this.lastSearchKeyTime = now;

            DataGridColumn gridColumn = grid.CurrentCell.Column;
            MsiColumn column = this.Table == null || gridColumn == null ? null : this.Table.Columns[gridColumn.Header as string];
            int count = grid.Items.Count;
            if (column == null || count == 0)
            {
                return;
            }

            int current = grid.SelectedIndex;
            int start = current < 0 ? 0 : current + (this.searchPattern.Length == 1 ? 1 : 0);
            for (int offset = 0; offset < count; offset++)
            {
                var rowView = grid.Items[(start + offset) % count] as MsiRowView;
                if (rowView != null && CellText(rowView.Row[column.IndexOf]).StartsWith(this.searchPattern, StringComparison.OrdinalIgnoreCase))
                {
                    grid.SelectedItem = rowView;
                    grid.CurrentCell = new DataGridCellInfo(rowView, gridColumn);
                    grid.ScrollIntoView(rowView, gridColumn);
                    return;
                }
            }
        }

        /// <summary>
        /// The text of a cell value as the clipboard and the search take it (a null or binary
        /// cell gives "").
        /// </summary>
        private static string CellText(object value)
        {
            return value is MsiBinary ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static string ToXml(MsiTableInfo tableInfo)
        {
            using (var writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                new XmlSerializer(typeof(MsiTableInfo)).Serialize(writer, tableInfo);
                return writer.ToString();
            }
        }

        private bool CanAddRow()
        {
            return this.Table != null && !this.Table.IsSystem && !this.Table.Msi.IsReadOnlyMode;
        }

        /// <summary>
        /// The table column of the current cell, or null (no cell, or the TargetPath column).
        /// </summary>
        private MsiColumn SelectedColumn()
        {
            DataGridColumn column = this.SelectedCellView.Column;
            return this.Table == null || column == null ? null : this.Table.Columns[column.Header as string];
        }

        /// <summary>
        /// The selected rows in the order of the grid; the current row when the grid reported no
        /// selection.
        /// </summary>
        private List<MsiRowView> SelectedRowsInOrder()
        {
            IEnumerable<MsiRowView> rows = this.selectedRows.Count > 0 ? this.selectedRows : new[] { this.SelectedRowView };
            return rows.Where(rowView => rowView != null).Distinct().OrderBy(rowView => rowView.IndexOf).ToList();
        }

        /// <summary>
        /// Whether setting <paramref name="text"/> into a key column of the row gives it the key
        /// of another row.
        /// </summary>
        private bool IsDuplicateKey(MsiRow row, MsiColumn column, string text)
        {
            if (!column.IsKeyColumn)
            {
                return false;
            }

            object[] keys = row.Keys;
            keys[this.Table.KeyColumns.IndexOf(column)] = text;
            MsiRow other = this.Table.Rows.GetByKeys(MsiRow.GetDictionaryKey(keys));
            return other != null && other != row;
        }

        /// <summary>
        /// The field of the new-row editor for a column, with the lookups the column's editors
        /// offer once the package's lookups are loaded.
        /// </summary>
        private NewRowViewModel NewField(MsiColumn column, ObservableCollection<NewRowViewModel> fields)
        {
            var field = new NewRowViewModel
            {
                ColumnName = column.ColumnName,
                Type = column.DataType,
                Size = column.ColumnInfo.Size,
                IsRequired = column.ColumnInfo.IsRequired,
                IsKeyColumn = column.IsKeyColumn,
                CanUse = column.DataType != typeof(MsiBinary),
                Value = string.Empty,
                LookupType = column.LookupType,
                SoftValidationColumnType = column.SoftValidationColumnType,
                NewRowViewModels = fields,
                Table = this.Table
            };

            MsiXmlColumn config = this.Table.Msi.LookupConfig == null ? null : this.Table.Msi.LookupConfig[this.Table.TableName, column.ColumnName];
            LookupHelper lookupHelper = this.Table.Msi.LookupHelper;
            if (config == null || lookupHelper == null || !lookupHelper.IsLoaded)
            {
                return field;
            }

            field.LookupType = config.ColumnType;
            switch (config.ColumnType)
            {
                case MsiXmlColumnType.SpecialLookup:
                    field.SpecialLookupType = config.SpecialLookupType;
                    field.SpecialLookup = lookupHelper.SpecialLookupStorage[config.SpecialLookupType];
                    break;
                case MsiXmlColumnType.ForeignKey:
                    if (config.References != null)
                    {
                        field.Lookup = lookupHelper.LookupStorage[this.Table.TableName, config];
                    }

                    break;
                case MsiXmlColumnType.Masked:
                    if (config.AttributeGroups != null)
                    {
                        field.MaskedAttributes = LookupHelper.GenerateMaskedAttributesCollection(config.AttributeGroups);
                    }

                    break;
            }

            return field;
        }

        /// <summary>
        /// Checks the fields of the new-row editor and sets their error texts: a required field
        /// needs a value (not a binary one, which is loaded into the row later), a value must fit
        /// its column, and the key must be new. Returns the row the fields make, or null.
        /// </summary>
        private MsiRow ValidateNewRow(IList<NewRowViewModel> fields)
        {
            bool isValid = true;
            foreach (NewRowViewModel field in fields)
            {
                string text = Convert.ToString(field.Value, CultureInfo.InvariantCulture);
                string errorMessage = null;
                if (field.Type != typeof(MsiBinary))
                {
                    if (field.IsRequired && string.IsNullOrEmpty(text))
                    {
                        errorMessage = Properties.Resources.ErrorFieldValueRequired;
                    }
                    else
                    {
                        ValidationHelper.CheckColumnTypes(text, field.Type, out errorMessage, field.Size);
                    }
                }

                field.ErrorText = string.IsNullOrEmpty(errorMessage) ? null : errorMessage;
                isValid &= field.ErrorText == null;
            }

            if (!isValid)
            {
                return null;
            }

            MsiRow row = this.Table.NewRow();
            foreach (NewRowViewModel field in fields.Where(item => item.Type != typeof(MsiBinary)))
            {
                row[field.ColumnName] = field.Value;
            }

            this.Table.Load();
            if (this.Table.Rows.GetByKeys(row.GetDictionaryKey()) == null)
            {
                return row;
            }

            foreach (NewRowViewModel field in fields.Where(item => item.IsKeyColumn))
            {
                field.ErrorText = Properties.Resources.ErrorOnAddNewRowDuplicate;
            }

            return null;
        }

        private void SortTargetPath(ListSortDirection? direction)
        {
            var view = CollectionViewSource.GetDefaultView(this.Table.DefaultView) as ListCollectionView;
            if (view == null)
            {
                return;
            }

            if (direction == null)
            {
                view.CustomSort = null;
                return;
            }

            var converter = new TargetPathDataConverter();
            Func<object, string> targetPath = item => converter.Convert(new[] { item, this.Table.Msi.LookupMaps }, typeof(string), null, CultureInfo.InvariantCulture) as string ?? string.Empty;
            int sign = direction == ListSortDirection.Descending ? -1 : 1;
            view.CustomSort = Comparer<object>.Create((x, y) => sign * string.Compare(targetPath(x), targetPath(y), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Sorts the grid by a column (the column header menu).
        /// </summary>
        public void SortColumn(DataGridColumn column, ListSortDirection direction)
        {
            var view = CollectionViewSource.GetDefaultView(this.Table.DefaultView) as ListCollectionView;
            if (view == null || column == null || string.IsNullOrEmpty(column.SortMemberPath))
            {
                return;
            }

            view.CustomSort = null;
            view.SortDescriptions.Clear();
            view.SortDescriptions.Add(new SortDescription(column.SortMemberPath, direction));
            column.SortDirection = direction;
        }

        /// <summary>
        /// Shows a column's numbers in hexadecimal or decimal (the column header menu).
        /// </summary>
        public void ShowHex(DataGridColumn column, bool showHex)
        {
            MsiColumn msiColumn = column == null ? null : this.Table.Columns[column.Header.ToString()];
            if (msiColumn != null)
            {
                msiColumn.ShowHex = showHex;
                this.Table.UpdateLayout();
            }
        }

        /// <summary>
        /// Takes a column's filter off (the column header menu).
        /// </summary>
        public void ClearFilter(DataGridColumn column)
        {
            if (column != null)
            {
                foreach (FilterItem item in this.Table.DefaultView.GetFilterItems(column.Header.ToString()))
                {
                    item.IsSelected = false;
                }

                this.Table.UpdateLayout();
            }
        }

        private void OnRefresh()
        {
            if (this.Refresh != null)
            {
                this.Refresh(this, EventArgs.Empty);
            }
        }
    }
}
