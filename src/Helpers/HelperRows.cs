namespace Tordadex.MsiEditor.Wpf.Helpers
{
    using System;
    using System.Runtime.ExceptionServices;
    using System.Threading.Tasks;
    using System.Windows.Input;
    using Tordadex.MsiEditor.UndoRedo;
    using Tordadex.MsiEditor.Wpf.Configuration;
    using Tordadex.MsiEditor.Wpf.ViewModels;

    /// <summary>
    /// The cell and row edits of the panels (through the package's history) and the busy runs.
    /// </summary>
    public static partial class Helper
    {
        /// <summary>
        /// The text of a cell: the row of <paramref name="tableName"/> whose key values joined
        /// with "." are <paramref name="keysValues"/> (<see cref="MsiRow.GetDictionaryKey()"/>),
        /// column <paramref name="fieldName"/>. "" for a null cell and when there is no such
        /// package, table, row (or only a deleted one) or column.
        /// </summary>
        public static string GetCellText(MsiViewModel view, string tableName, string keysValues, string fieldName)
        {
            MsiRow row;
            MsiColumn column;
            if (!FindCell(view, tableName, keysValues, fieldName, out row, out column) || row == null || row.RowState == MsiRowState.Deleted)
            {
                return string.Empty;
            }

            return row[column.IndexOf].ToString();
        }

        /// <summary>
        /// Sets a cell as <see cref="GetCellText"/> finds it, as an operation of the history; an
        /// unchanged value records nothing. With <paramref name="addRemoveRow"/> a missing row is
        /// added with the key values and this value, and an empty value deletes the row (the
        /// Property rows that exist only while they have a value).
        /// </summary>
        public static void SetCellText(MsiViewModel view, string tableName, string keysValues, string fieldName, string value, bool addRemoveRow = false)
        {
            MsiRow row;
            MsiColumn column;
            if (!FindCell(view, tableName, keysValues, fieldName, out row, out column) || (row != null && row.RowState == MsiRowState.Deleted))
            {
                return;
            }

            MsiTable table = column.Table;
            if (row == null)
            {
                string[] keys = table.KeyColumns.Count == 1 ? new[] { keysValues } : keysValues.Split('.');
                if (!addRemoveRow || string.IsNullOrEmpty(value) || keys.Length != table.KeyColumns.Count)
                {
                    return;
                }

                row = table.NewRow();
                for (int index = 0; index < keys.Length; index++)
                {
                    row[table.KeyColumns[index].ColumnName] = keys[index];
                }

                row[column.ColumnName] = value;
                var addOperation = new AddRowOperation(row);
                table.UndoRedoHistory.Do(addOperation);
                addOperation.Do();
                return;
            }

            if (addRemoveRow && string.IsNullOrEmpty(value))
            {
                RemoveRow(row);
                return;
            }

            if (row[column.IndexOf].ToString() == (value ?? string.Empty))
            {
                return;
            }

            // A value the column's type cannot hold (letters in a number cell) is refused here,
            // before it is recorded; the panel's box shows why.
            if (!string.IsNullOrEmpty(value) && !System.ComponentModel.TypeDescriptor.GetConverter(column.DataType).IsValid(value))
            {
                return;
            }

            var operation = new EditCellOperation(row, column, row[column.IndexOf], value);
            table.UndoRedoHistory.Do(operation);
            operation.Do();
        }

        /// <summary>
        /// Deletes a row, as an operation of the history.
        /// </summary>
        public static void RemoveRow(MsiRow row)
        {
            var operation = new DeleteRowOperation(new[] { row });
            row.Table.UndoRedoHistory.Do(operation);
            operation.Do();
        }

        /// <summary>
        /// Runs <paramref name="action"/> on a worker thread while the main window is busy (wait
        /// cursor; undo and redo wait). Its failure is thrown again on the UI thread.
        /// </summary>
        public static void AsyncBusyAction(Action action)
        {
            MainWindowViewModel mainWindowViewModel = GeneralConfig.MainWindowViewModel;
            mainWindowViewModel.IsBusy = true;
            Task.Run(action).ContinueWith(task => DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                mainWindowViewModel.IsBusy = false;
                CommandManager.InvalidateRequerySuggested();
                if (task.IsFaulted)
                {
                    ExceptionDispatchInfo.Capture(task.Exception.InnerException).Throw();
                }
            }));
        }

        /// <summary>
        /// Finds the column and the row (null when the package has no row with these keys);
        /// false when the package, table or column is not there.
        /// </summary>
        private static bool FindCell(MsiViewModel view, string tableName, string keysValues, string fieldName, out MsiRow row, out MsiColumn column)
        {
            row = null;
            column = null;
            MsiTable table = view == null || view.Msi == null ? null : view.Msi.Tables[tableName];
            if (table == null || fieldName == null || (column = table.Columns[fieldName]) == null)
            {
                return false;
            }

            row = table.Rows.GetByKeys(keysValues);
            return true;
        }
    }
}
