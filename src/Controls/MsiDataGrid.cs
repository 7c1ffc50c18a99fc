namespace Tordadex.MsiEditor.Wpf.Controls
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Tordadex.MsiEditor.Extensions;
    using Tordadex.MsiEditor.Lookup.ConfigurationXmlStructure;
    using Tordadex.MsiEditor.Wpf.Configuration;
    using Tordadex.MsiEditor.Wpf.Converters;
    using Tordadex.MsiEditor.Wpf.Helpers;

    /// <summary>
    /// Class for work with Msi tables.
    /// </summary>
    public class MsiDataGrid : DataGrid
    {
        /// <summary>
        /// Property for the ShowEmptyTable.
        /// </summary>
        public static readonly DependencyProperty ShowEmptyTablesProperty =
            DependencyProperty.Register("ShowEmptyTables", typeof(bool), typeof(MsiDataGrid), new UIPropertyMetadata(false));

        /// <summary>
        /// Property for InsertRowCommand.
        /// </summary>
        public static readonly DependencyProperty InsertRowCommandProperty =
            DependencyProperty.Register("InsertRowCommand", typeof(ICommand), typeof(MsiDataGrid), new UIPropertyMetadata(null));

        /// <summary>
        /// Property for DeleteRowCommand.
        /// </summary>
        public static readonly DependencyProperty DeleteRowCommandProperty =
            DependencyProperty.Register("DeleteRowCommand", typeof(ICommand), typeof(MsiDataGrid), new UIPropertyMetadata(null));

        /// <summary>
        /// Property for datasource.
        /// </summary>
        public static readonly DependencyProperty DataSourceProperty =
            DependencyProperty.Register("DataSource", typeof(IEnumerable), typeof(MsiDataGrid), new FrameworkPropertyMetadata(null, OnDataSourcePropertyChanged));

        /// <summary>
        /// Property for IsCustomTable.
        /// </summary>
        public static readonly DependencyProperty IsCustomTableProperty =
            DependencyProperty.Register("IsCustomTable", typeof(bool?), typeof(MsiDataGrid), new UIPropertyMetadata(null));

        private bool isInEditMode;

        private MsiTableView _view;

        private bool _columnWidthChanging;

        private int editedCellIndex;

        private bool selectionInProgress;

        /// <summary>
        /// Initializes a new instance of the MsiDataGrid class.
        /// </summary>
        public MsiDataGrid()
        {
        }

        /// <summary>
        /// Gets or sets a value for custom table definition.
        /// </summary>
        public bool? IsCustomTable
        {
            get
            {
                return (bool?)GetValue(IsCustomTableProperty);
            }

            set
            {
                SetValue(IsCustomTableProperty, value);
            }
        }

        /// <summary>
        /// Gets a value indicating whether IsInEditingMode.
        /// </summary>
        public bool IsInEditingMode
        {
            get
            {
                return this.isInEditMode;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether empty table should be shown.
        /// </summary>
        public bool ShowEmptyTables
        {
            get { return (bool)GetValue(ShowEmptyTablesProperty); }
            set { SetValue(ShowEmptyTablesProperty, value); }
        }

        /// <summary>
        /// Gets or sets a cell data template.
        /// </summary>
        public DataTemplate CellDataTemplate { get; set; }

        /// <summary>
        /// Gets or sets a cell data template read only for customtable.
        /// </summary>
        public DataTemplate CellDataTemplateReadOnlyForCustomTable { get; set; }

        /// <summary>
        /// Gets or sets a ShortData template.
        /// </summary>
        public DataTemplate ShortDataTemplate { get; set; }

        /// <summary>
        /// Gets or sets an IntegerData template.
        /// </summary>
        public DataTemplate IntegerDataTemplate { get; set; }

        /// <summary>
        /// Gets or sets a StringData template.
        /// </summary>
        public DataTemplate StringDataTemplate { get; set; }

        /// <summary>
        /// Gets or sets a BinaryData template.
        /// </summary>
        public DataTemplate BinaryDataTemplate { get; set; }

        /// <summary>
        /// Gets or sets a GuidData template.
        /// </summary>
        public DataTemplate GuidDataTemplate { get; set; }

        /// <summary>
        /// Gets or sets a NumericData template.
        /// </summary>
        public DataTemplate NumericDataTemplate { get; set; }

        /// <summary>
        /// Gets or sets a LookupData template.
        /// </summary>
        public DataTemplate LookupDataTemplate { get; set; }

        /// <summary>
        /// Gets or sets a SpecialLookupData template.
        /// </summary>
        public DataTemplate SpecialLookupDataTemplate { get; set; }

        /// <summary>
        /// Gets or sets a MaskedAttributesData template.
        /// </summary>
        public DataTemplate MaskedAttributesDataTemplate { get; set; }

        /// <summary>
        /// Gets or sets a IntelliSenceData template.
        /// </summary>
        public DataTemplate IntelliSenceDataTemplate { get; set; }

        /// <summary>
        /// Gets or sets a TargetPath template.
        /// </summary>
        public DataTemplate TargetPathDataTemplate { get; set; }

        /// <summary>
        /// Gets or sets an Insert Row command.
        /// </summary>
        public ICommand InsertRowCommand
        {
            get { return (ICommand)GetValue(InsertRowCommandProperty); }
            set { SetValue(InsertRowCommandProperty, value); }
        }

        /// <summary>
        /// Gets or sets a Delete Row command.
        /// </summary>
        public ICommand DeleteRowCommand
        {
            get { return (ICommand)GetValue(DeleteRowCommandProperty); }
            set { SetValue(DeleteRowCommandProperty, value); }
        }

        /// <summary>
        /// Gets or sets a datasource.
        /// </summary>
        public IEnumerable DataSource
        {
            get { return (IEnumerable)GetValue(DataSourceProperty); }
            set { SetValue(DataSourceProperty, value); }
        }

        /// <summary>
        /// Gets generated column with TargetPath.
        /// </summary>
        /// <returns> Generated MsiTemplateColumn object.</returns>
        public MsiTemplateColumn GenerateTargetPathColumn()
        {
            var column = new MsiTemplateColumn
            {
                Header = "TargetPath",
                IsReadOnly = true,
                SortMemberPath = "TargetPath",
                CellTemplate = TargetPathDataTemplate
            };

            return column;
        }

        /// <summary>
        /// Function for checkout that item is his own container.
        /// </summary>
        /// <param name="item">Item.</param>
        /// <returns>Bool value.</returns>
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is MsiDataGridRow;
        }

        /// <summary>
        /// Creates or identify the element that is used to display the given item.
        /// </summary>
        /// <returns>MsiDataGridRow.</returns>
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new MsiDataGridRow();
        }

        /// <summary>
        /// Prepares the specified element to display the specified item.
        /// </summary>
        /// <param name="element"> DependencyObject element. </param>
        /// <param name="item"> Object item.</param>
        protected override void PrepareContainerForItemOverride(DependencyObject element, Object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            var row = element as MsiDataGridRow;

            if (row == null)
            {
                return;
            }

            if (IsCustomTable ?? false)
            {
                return;
            }

            // For MSi table need binding for RowState, for define color state.
            row.SetBinding(FrameworkElement.StyleProperty, new System.Windows.Data.Binding("RowState")
            {
                Converter = new RowStyleConverter()
            });
        }

        /// <summary>
        /// Loading row.
        /// </summary>
        /// <param name="e"> Data grid row event arguments. </param>
        protected override void OnLoadingRow(DataGridRowEventArgs e)
        {
            e.Row.MouseDown += RowMouseDown;
        }

        /// <summary>
        /// Operation before begin edit.
        /// </summary>
        /// <param name="e"> The DataGridBeginningEditEventArgs. </param>
        protected override void OnBeginningEdit(DataGridBeginningEditEventArgs e)
        {
            var view = SelectedItem as MsiRowView;
            if (view == null)
            {
                return;
            }

            switch (view.Row.RowState)
            {
                case MsiRowState.Removed:
                    {
                        isInEditMode = false;
                        e.Cancel = true;
                        break;
                    }

                default:
                    {
                        FixColumnsWidth();
                        isInEditMode = true;
                        break;
                    }
            }
        }

        /// <summary>
        /// Operation on cell editing end.
        /// </summary>
        /// <param name="e">The DataGridCellEditEndingEventArgs.</param>
        protected override void OnCellEditEnding(DataGridCellEditEndingEventArgs e)
        {
            switch (e.EditAction)
            {
                case DataGridEditAction.Commit:
                    {
                        break;
                    }
            }
        }

        /// <summary>
        /// Operation on row editing end.
        /// </summary>
        /// <param name="e"> The DataGridRowEditEndingEventArgs. </param>
        protected override void OnRowEditEnding(DataGridRowEditEndingEventArgs e)
        {
            isInEditMode = false;
        }

        /// <summary>
        /// Operation on key Down.
        /// </summary>
        /// <param name="e"> The KeyEventArgs. </param>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Delete && !isInEditMode && SelectedItems.Count > 0)
            {
                e.Handled = true;
                // Set before the delete runs so that OnCurrentCellChanged does not overwrite the
                // remembered column while rows vanish, and OnSelectionChanged restores that column
                // on the row selected next.
                selectionInProgress = true;
                int itemToSelect;
                if (SelectedItems.Count == 1)
                {
                    // When the last row is deleted, selection moves up one row; otherwise the same
                    // index is kept, so after removal it points at the row that followed. Deleting
                    // the only row gives -1, which skips reselection below.
                    itemToSelect = SelectedIndex == Items.Count - 1 ? SelectedIndex - 1 : SelectedIndex;
                }
                else
                {
                    // With several rows selected, selection lands on the row just above the
                    // topmost one; if the topmost is row 0 the result is -1 and nothing is
                    // reselected.
                    itemToSelect = SelectedItems.Cast<MsiRowView>().Min(item => item.IndexOf) - 1;
                }

                // Both commands are read without a null check, so a grid with no DeleteRowCommand
                // bound throws here on Delete, and one without InsertRowCommand throws on Insert.
                if (DeleteRowCommand.CanExecute(null) && !IsReadOnly)
                {
                    // The ShowEmptyTables flag is passed as the command parameter, while
                    // CanExecute is asked with null.
                    DeleteRowCommand.Execute(ShowEmptyTables);

                    if (itemToSelect != -1)
                    {
                        // Items is indexed after the delete has already run, so the index is taken
                        // against the changed list; a removed row marked Removed rather than
                        // dropped keeps the indices stable.
                        SelectedItem = Items[itemToSelect];
                        var rowContainer = ItemContainerGenerator.ContainerFromItem(SelectedItem) as DataGridRow;
                        if (rowContainer != null)
                        {
                            rowContainer.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                        }
                    }
                }
            }
            else if (e.Key == Key.Insert && !isInEditMode && !IsReadOnly)
            {
                e.Handled = true;
                if (InsertRowCommand.CanExecute(null))
                {
                    InsertRowCommand.Execute(null);
                }
            }
        }

        /// <summary>
        /// Focus processing.
        /// </summary>
        /// <param name="e"> The MouseButtonEventArgs. </param>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            Focus();
            base.OnMouseDown(e);
        }

        /// <summary>
        /// Remembers the column index of the current cell.
        /// </summary>
        /// <param name="e">The EventArgs.</param>
        protected override void OnCurrentCellChanged(EventArgs e)
        {
            base.OnCurrentCellChanged(e);

            if (!selectionInProgress)
            {
                var currentCell = CurrentCell;
                if (currentCell.Column != null)
                {
                    editedCellIndex = CurrentCell.Column.DisplayIndex;
                }
            }
        }

        /// <summary>
        /// Synchronizes the selection between the DataGrid and any other UI that is actively managing the selection.
        /// </summary>
        /// <param name="e"> The SelectionChangedEventArgs.</param>
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);

            try
            {
                // Any pending cell edit is committed before the selection moves, so the value is
                // written to the row it was typed in; a failed commit is rolled back by the catch.
                CommitEdit();
                if (e.AddedItems.Count == 0)
                {
                    // Property AddedItems does not works on Multy selecting.
                    if (DataSource is MsiTableView && (DataSource as MsiTableView).Table is MsiCustomTable)
                    {
                        // User select new region with Ctrl or Shift in CustomTableSchema. This event Fires only on first deselect.
                        // Now we have only Removed item and if we select more than 1 item count of removed items will increase but count still be 1.
                        var selectingAllInSelection = e.RemovedItems.Cast<MsiRowView>().Where(x => x.RowState != MsiRowState.Removed).Min(x => x.IndexOf);

                        MsiCustomTable table = (DataSource as MsiTableView).Table as MsiCustomTable;
                        if (Items.Count > selectingAllInSelection && table.IsSameItemsSelected)
                        {
                            // Now we have equal item selected and don't need to move row selecting event.
                            selectionInProgress = true;
                            SelectedItem = Items[selectingAllInSelection];
                        }
                    }
                }
                else
                {
                    if (selectionInProgress)
                    {
                        selectionInProgress = false;
                        // Restores the column remembered before the selection moved, so keyboard
                        // deletion and programmatic reselection keep the caret in the same column;
                        // SelectedCells is indexed by the remembered display index, which throws
                        // if the new row has fewer cells, and the catch below then cancels the
                        // edit.
                        CurrentCell = SelectedCells[editedCellIndex];
                    }

                    var currentCell = CurrentCell;
                    if (currentCell.Column != null)
                    {
                        editedCellIndex = CurrentCell.Column.DisplayIndex;
                    }   
                }
            }
            catch (Exception)
            {
                CancelEdit();
            }
        }

        /// <summary>
        /// Changing data source operation.
        /// </summary>
        /// <param name="source"> The DependencyObject.</param>
        /// <param name="e"> The DependencyPropertyChangedEventArgs.</param>
        private static void OnDataSourcePropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            var grid = source as MsiDataGrid;
            if (grid != null && e.NewValue is MsiTableView)
            {
                var view = e.NewValue as MsiTableView;
                grid.IsCustomTable = view.Table is MsiCustomTable;

                // Columns are built by hand from the schema, so automatic generation must be off
                // before ItemsSource is set or duplicate columns would appear.
                grid.AutoGenerateColumns = false;
                grid.GenerateColumns(view);
                grid.SetItemsSource(view);

                // Only standard tables reset the remembered column; a custom table keeps the
                // column from before, because its schema view is rebuilt in place.
                if (!(grid.IsCustomTable ?? true))
                {
                    grid.editedCellIndex = 0;
                }

                if (view.NeedToSelectTablesTab)
                {
                    GeneralConfig.MainWindowViewModel.SelectedTabType = Helpers.EditorTabType.TablesTab;
                    view.NeedToSelectTablesTab = false;
                }
            }
        }

        /// <summary>
        /// Create columns for the table view.
        /// </summary>
        /// <param name="view"> Table view.</param>
        private void GenerateColumns(MsiTableView view)
        {
            if (view.Table == null)
            {
                return;
            }

            // The previous table's handlers and the old columns' width listeners are removed, so
            // they no longer keep this grid.
            if (_view != null)
            {
                _view.Table.Update -= TableUpdate;
                _view.Table.SetCellFocusEvent -= TableSetCellFocusEvent;
                _view.Table.CancelEditEvent -= Table_CancelEdit;
            }

            var widthProperty = DependencyPropertyDescriptor.FromProperty(DataGridColumn.ActualWidthProperty, typeof(DataGridColumn));
            foreach (var oldColumn in Columns)
            {
                widthProperty.RemoveValueChanged(oldColumn, this.ColumnWidthPropertyChanged);
            }

            _view = view;
            // For a custom table the old column list is copied before Clear, so widths the user
            // set survive a rebuild and are matched again by header in UpdateColumns.
            List<DataGridColumn> lastColumnsDefinition = (IsCustomTable ?? false) && (Columns.Count > 0)
                ? new List<DataGridColumn>(Columns)
                : null;
            Columns.Clear();
            UpdateColumns(view, lastColumnsDefinition);
            var tableView = DataSource as MsiTableView;
            if (tableView != null)
            {
                // Handlers are added on every data source change and removed above on the next.
                tableView.Table.Update += TableUpdate;
                tableView.Table.SetCellFocusEvent += TableSetCellFocusEvent;
                tableView.Table.CancelEditEvent += Table_CancelEdit;
            }

            AddListeners();
        }

        /// <summary>
        /// Update the columns in the table.
        /// </summary>
        /// <param name="view">MsiTableView.</param>
        /// <param name="lastColumnsDefinition">List of last columns definition.</param>
        private void UpdateColumns(MsiTableView view, List<DataGridColumn> lastColumnsDefinition)
        {
            var lookupConfig = view.Table.Msi.LookupConfig;

            // Add columns to the table.
            foreach (MsiColumn column in view.Table.Columns)
            {
                var templateColumn =
                    new MsiTemplateColumn
                    {
                        Header = column.ColumnName,
                        SortMemberPath = column.ColumnName,
                        IsKeyColumn = column.IsKeyColumn,
                        IsRequired = column.ColumnInfo.IsRequired,
                        DataPath = string.Format("[{0}].Value", column.ColumnName),
                        Size = column.ColumnInfo.Size,
                        Type = column.ColumnInfo.Type,
                        CellTemplate = CellDataTemplate,
                        Table = view.Table,
                        IsReadOnly = column.IsReadOnly,
                    };

                // update for Readonly datatemplate
                if ((IsCustomTable ?? false) && column.IsReadOnly)
                {
                    templateColumn.CellTemplate = this.CellDataTemplateReadOnlyForCustomTable;
                }

                // Widths stored by UpdateColumnWidthStorage are reapplied per column name; a width
                // taken from the previous custom-table columns further down overrides this one.
                if (view.UpdatedWidth.ContainsKey(column.ColumnName))
                {
                    templateColumn.Width = view.UpdatedWidth[column.ColumnName];
                }

                // System tables are always read-only and get no editing template, so the lookup
                // configuration is never consulted for them.
                if (view.Table.IsSystem)
                {
                    templateColumn.IsReadOnly = true;
                }
                else
                {
                    if (lookupConfig != null)
                    {
                        // Columns the lookup configuration knows by table and column name get a
                        // dedicated editor and are added right here; continue skips the generic
                        // type editors and the width copy below.
                        MsiXmlColumn msiSchemaColumn = lookupConfig[view.Table.TableName, column.ColumnName];
                        if (msiSchemaColumn != null)
                        {
                            switch (msiSchemaColumn.ColumnType)
                            {
                                // GUID type handler
                                case MsiXmlColumnType.Guid:
                                    {
                                        templateColumn.CellEditingTemplate = GuidDataTemplate;
                                        templateColumn.IsGuid = true;
                                        Columns.Add(templateColumn);
                                        continue;
                                    }

                                // Numeric type handler
                                case MsiXmlColumnType.Numeric:
                                    {
                                        templateColumn.CellEditingTemplate = NumericDataTemplate;
                                        Columns.Add(templateColumn);
                                        continue;
                                    }

                                // Attribute combinations handler
                                case MsiXmlColumnType.Bitfield:
                                    {
                                        templateColumn.CellEditingTemplate = MaskedAttributesDataTemplate;
                                        templateColumn.MaskedAttributeCollection = Lookup.LookupHelper.GenerateMaskedAttributesCollection(msiSchemaColumn.AttributeGroups);
                                        Columns.Add(templateColumn);
                                        continue;
                                    }

                                // Standard lookup handler
                                case MsiXmlColumnType.Lookup:
                                    {
                                        // A Lookup or ExtraInfo column whose configuration has no
                                        // references is skipped entirely, so it does not appear in
                                        // the grid at all.
                                        if (msiSchemaColumn.References == null)
                                        {
                                            continue;
                                        }

                                        templateColumn.CellEditingTemplate = LookupDataTemplate;
                                        Columns.Add(templateColumn);
                                        continue;
                                    }

                                // ExtraInfo lookup handler
                                case MsiXmlColumnType.ExtraInfo:
                                    {
                                        if (msiSchemaColumn.References == null)
                                        {
                                            continue;
                                        }

                                        templateColumn.CellEditingTemplate = SpecialLookupDataTemplate;
                                        Columns.Add(templateColumn);
                                        continue;
                                    }
                            }
                        }
                    }

                    // Data types handler
                    if (column.SoftValidationColumnType == SoftValidation.ValidationColumnType.Command
                        || column.SoftValidationColumnType == SoftValidation.ValidationColumnType.Property)
                    {
                        templateColumn.CellEditingTemplate = IntelliSenceDataTemplate;
                    }
                    else
                    {
                        if (column.DataType == typeof(short))
                        {
                            templateColumn.CellEditingTemplate = ShortDataTemplate;
                        }
                        else if (column.DataType == typeof(int))
                        {
                            templateColumn.CellEditingTemplate = IntegerDataTemplate;
                        }
                        else if (column.DataType == typeof(string))
                        {
                            templateColumn.CellEditingTemplate = StringDataTemplate;
                        }
                        else if (column.DataType == typeof(MsiBinary))
                        {
                            templateColumn.CellEditingTemplate = BinaryDataTemplate;
                        }
                    }
                }

                var lastColumn = lastColumnsDefinition == null ? null : lastColumnsDefinition.FirstOrDefault(col => col.Header == templateColumn.Header);
                if (lastColumn != null)
                {
                    templateColumn.Width = lastColumn.Width;
                }

                Columns.Add(templateColumn);
            }

            // A placeholder CurrentItem is set when there is none, keeping CurrentItem non-null
            // before any row is chosen.
            if (CurrentItem == null)
            {
                CurrentItem = new object();
            }

            // File, Icon, Media and MsiPatchPackage tables get an extra read-only TargetPath
            // column, compared by the enum member name as text.
            if (view.Table.TableName == Enum.GetName(typeof(Lookup.MsiStandartTables.MsiStandardTables), Lookup.MsiStandartTables.MsiStandardTables.File) ||
                view.Table.TableName == Enum.GetName(typeof(Lookup.MsiStandartTables.MsiStandardTables), Lookup.MsiStandartTables.MsiStandardTables.Icon) ||
                view.Table.TableName == Enum.GetName(typeof(Lookup.MsiStandartTables.MsiStandardTables), Lookup.MsiStandartTables.MsiStandardTables.Media) ||
                view.Table.TableName == Enum.GetName(typeof(Lookup.MsiStandartTables.MsiStandardTables), Lookup.MsiStandartTables.MsiStandardTables.MsiPatchPackage))
            {
                var targetPathColumn = this.GenerateTargetPathColumn();
                if (targetPathColumn != null)
                {
                    Columns.Add(targetPathColumn);
                }
            }
        }

        /// <summary>
        /// Changing data source.
        /// </summary>
        /// <param name="view"> msi table view instance. </param>
        private void SetItemsSource(MsiTableView view)
        {
            try
            {
                CommitEdit();
                if (view.Table.TableResetEvent != null)
                {
                    // Waits up to 500 ms for the table reset to finish; above 3000 rows in the
                    // database it then waits without limit, so the grid is never bound to a
                    // half-loaded large table. This blocks the calling thread.
                    view.Table.TableResetEvent.WaitOne(500);
                    if (view.Table.RowCountInDataBase > 3000)
                    {
                        view.Table.TableResetEvent.WaitOne();
                    }
                }

                this.ItemsSource = view;
            }
            catch (Exception)
            {
                CancelEdit();
            }
        }

        /// <summary>
        /// Mouse down in row position.
        /// </summary>
        /// <param name="sender"> The sender object.</param>
        /// <param name="e"> The MouseButtonEventArgs.</param>
        private void RowMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                SelectedItem = ((DataGridRow)sender).DataContext;
            }
        }

        /// <summary>
        /// Measure override processing.
        /// </summary>
        /// <param name="availableSize"> The avaible size.</param>
        /// <returns>The System.Windows.Size.</returns>
        protected override Size MeasureOverride(Size availableSize)
        {
            var result = base.MeasureOverride(availableSize);
            // Binding groups are cleared after every measure so that row-level validation through
            // a BindingGroup never keeps an edit open on the rows.
            ClearBindingGroup();
            return result;
        }

        /// <summary>
        /// Clear the group binding.
        /// </summary>
        private void ClearBindingGroup()
        {
            this.ItemBindingGroup = null;
            foreach (var item in
                      this.Items.Cast<object>()
                           .Select(item => this.ItemContainerGenerator.ContainerFromItem(item))
                           .OfType<FrameworkElement>())
            {
                item.BindingGroup = null;
            }
        }

        /// <summary>
        /// Set update value operation in cell table.
        /// </summary>
        /// <param name="sender"> Sender object.</param>
        /// <param name="arg"> EventArgs.</param>
        private void TableUpdate(object sender, EventArgs arg)
        {
            // Update may be raised off the UI thread, so the refresh is marshalled to the
            // dispatcher; read-only mode follows the package state after each update.
            DispatcherHelper.CheckBeginInvokeOnUI(
                 () =>
                 {
                     try
                     {
                        Items.Refresh();
                         if (DataSource is MsiTableView)
                         {
                             IsReadOnly = (DataSource as MsiTableView).Table.Msi.IsReadOnlyMode;
                         }
                     }
                     catch
                     {
                         CancelEdit();
                     }
                 });
        }

        /// <summary>
        /// Commits the current edit of the cell editing boxes.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="arg">EventArgs.</param>
        private void Table_CancelEdit(object sender, EventArgs arg)
        {
            try
            {
                CommitEdit();
            }
            catch (Exception)
            {
                CancelEdit();
            }
        }

        /// <summary>
        /// A method for setting listeners.
        /// </summary>
        private void AddListeners()
        {
            var widthProperty = DependencyPropertyDescriptor.FromProperty(DataGridColumn.ActualWidthProperty, typeof(DataGridColumn));
            foreach (var templateColumn in Columns)
            {
                // ActualWidth changes while a column header is dragged; the change only marks the
                // drag, and the width is stored once the mouse is released on the resize Thumb.
                widthProperty.AddValueChanged(templateColumn, this.ColumnWidthPropertyChanged);
            }
        }

        /// <summary>
        /// A method for processing Column width property changed event.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">EventArgs.</param>
        private void ColumnWidthPropertyChanged(object sender, EventArgs e)
        {
            _columnWidthChanging = true;
            if (sender != null)
            {
                // A new preview mouse-up handler is added on every width change and never removed,
                // so the handler list grows with each resize step.
                Mouse.AddPreviewMouseUpHandler(this, this.BaseDataGrid_MouseLeftButtonUp);
            }
        }

        /// <summary>
        /// A method for set width.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">MouseButtonEventArgs.</param>
        private void BaseDataGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_columnWidthChanging && e.OriginalSource is System.Windows.Controls.Primitives.Thumb)
            {
                _columnWidthChanging = false;

                UpdateColumnWidthStorage();
            }
        }

        /// <summary>
        /// Fixes the auto sized columns width.
        /// </summary>
        public void FixColumnsWidth()
        {
            // Auto widths are pinned to their current pixel size before editing, so the column
            // does not resize as an editor template with another size appears.
            Columns.Where(c => c.Width.IsAuto).AsParallel().ForEach(c =>
            {
                c.Width = new DataGridLength(c.Width.DisplayValue);
            });
        }

        /// <summary>
        /// Updates column width storage.
        /// </summary>
        public void UpdateColumnWidthStorage()
        {
            // The writes to the shared width dictionary run in parallel on one instance without a
            // lock.
            Columns.AsParallel().ForEach(c =>
            {
                var width = c.Width.DisplayValue;
                var name = c.Header.ToString();

                if (!_view.UpdatedWidth.ContainsKey(name))
                {
                    _view.UpdatedWidth.Add(name, width);
                }
                else
                {
                    _view.UpdatedWidth[name] = width;
                }
            });
        }

        /// <summary>
        /// Set focus in cell.
        /// </summary>
        /// <param name="rowIndex"> Row index.</param>
        /// <param name="columnIndex"> Column index.</param>
        private void TableSetCellFocusEvent(int rowIndex, int columnIndex)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(
                () =>
                    {
                        // Requested indices are clamped to the last row and column; an empty grid
                        // leaves rowIndex at -1, which returns without changing the selection.
                        if (rowIndex >= Items.Count)
                        {
                            rowIndex = Items.Count - 1;
                        }

                        if (columnIndex >= Columns.Count)
                        {
                            columnIndex = Columns.Count - 1;
                        }

                        if (rowIndex < 0 || rowIndex >= Items.Count)
                        {
                            return;
                        }

                        SelectedItem = Items[rowIndex];
                        // The column index is applied only when the selected row has that many
                        // cells, so an out-of-range column leaves the current cell unchanged.
                        if (SelectedCells.Count > columnIndex)
                        {
                            CurrentCell = SelectedCells[columnIndex];
                        }
                    });
        }
    }
}
