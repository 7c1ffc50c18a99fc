using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Tordadex.Common.Logging;
using Tordadex.MsiEditor.Exceptions;
using Tordadex.MsiEditor.Lookup.ConfigurationXmlStructure;
using Tordadex.MsiEditor.Lookup.MsiStandartTables;
using Tordadex.MsiEditor.Schema;
using Tordadex.MsiEditor.SoftValidation;
using Tordadex.MsiEditor.UndoRedo;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// One open package. <see cref="Load"/> opens the file (transacted, or read-only when the file
    /// cannot be written), reads the summary information, the tables, their columns and keys,
    /// and the rows of the small tables; <see cref="LoadToEnd"/> reads the other tables in the
    /// background. Changes are kept in memory until the package is saved.
    /// </summary>
    public partial class Msi
    {
        /// <summary>
        /// Tables with fewer rows than this are read when the package opens.
        /// </summary>
        private const int SmallTableRowCount = 1000;

        private readonly List<MsiTable> removedTables = new List<MsiTable>();
        private uint database;
        private Dispatcher dispatcher;

        public Msi(UndoRedoHistory undoRedoHistory, LookupConfig lookupConfig)
        {
            this.UndoRedoHistory = undoRedoHistory;
            this.LookupConfig = lookupConfig;
            this.Tables = new MsiTableCollection();
            this.SummaryInformation = new MsiSummaryInformation();
            this.SyncRoot = new object();
            this.TempFolder = Path.Combine(Path.GetTempPath(), "MSI Editor", Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Raised when a table, row or cell of the package changes.
        /// </summary>
        public event Action<MsiTable, MsiRow, MsiColumn, MsiChangeType> MsiChanged;

        /// <summary>
        /// Raised through the dispatcher when every table is read.
        /// </summary>
        public event EventHandler OnCompletelyLoaded;

        /// <summary>
        /// Raised through the dispatcher after <see cref="OnCompletelyLoaded"/>: the busy state of
        /// opening ends.
        /// </summary>
        public event Action ResetCursorEvent;

        /// <summary>
        /// Asks the views to select a table, and a row and column of it (both may be null).
        /// </summary>
        public event Action<MsiTable, MsiRow, MsiColumn> SelectTable;

        public event Action<string> StatusChanged;

        public event EventHandler<TableListChangedEventArgs> TableListChanged;

        public event EventHandler<TableStateChangedEventArgs> TableStateChanged;

        /// <summary>
        /// Asks the views to build the table list again.
        /// </summary>
        public event EventHandler RefreshTables;

        public UndoRedoHistory UndoRedoHistory { get; set; }

        public LookupConfig LookupConfig { get; private set; }

        /// <summary>
        /// Gets or sets the soft validation the editors run on cell values.
        /// </summary>
        public SoftValidationConfig SoftValidationConfig { get; set; }

        public MsiTableCollection Tables { get; private set; }

        public MsiSummaryInformation SummaryInformation { get; private set; }

        /// <summary>
        /// Gets or sets the file name shown for the package.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Gets the full path of the package file.
        /// </summary>
        public string OriginalMsiFilePath { get; private set; }

        public string OriginalMsiFileName
        {
            get { return Path.GetFileName(this.OriginalMsiFilePath); }
        }

        public string PackageCode
        {
            get { return this.SummaryInformation.PackageCode; }
        }

        /// <summary>
        /// Gets or sets whether the package is still being opened.
        /// </summary>
        public bool IsLoading { get; set; }

        /// <summary>
        /// Gets whether the file could not be written, so that the package was opened read-only.
        /// </summary>
        public bool IsReadOnlyMode { get; private set; }

        /// <summary>
        /// Gets the folder for the temporary files of this package.
        /// </summary>
        public string TempFolder { get; private set; }

        /// <summary>
        /// Gets or sets the name of the selected table.
        /// </summary>
        public string SelectedTable { get; set; }

        /// <summary>
        /// Gets or sets whether the table list shows empty tables.
        /// </summary>
        public bool IsShowAllTables { get; set; }

        /// <summary>
        /// Gets whether the package is about to select a table itself, so that the views keep
        /// their selection.
        /// </summary>
        public bool NeedToSelectTable { get; internal set; }

        /// <summary>
        /// Gets the extension of the files that keep a package's operation history.
        /// </summary>
        public string OperationHistoryExtension
        {
            get { return ".mopr"; }
        }

        /// <summary>
        /// Gets whether the package has changes that are not saved.
        /// </summary>
        public bool IsChanged
        {
            get
            {
                return this.removedTables.Count > 0 || this.IsSummaryChanged
                    || this.Tables.Any(table => table.TableState == MsiTableState.New || (!table.IsTableloading && table.Rows.Any(row => row.RowState != MsiRowState.NotChanged)));
            }
        }

        /// <summary>
        /// Gets whether the summary information has changes that are not saved.
        /// </summary>
        public bool IsSummaryChanged
        {
            get { return this.SummaryInformation.IsChanged; }
        }

        internal object SyncRoot { get; private set; }

        /// <summary>
        /// Gets the identifier under which the operation history of this package is kept: its
        /// package code.
        /// </summary>
        public string GetUnicIdentifier()
        {
            return this.PackageCode;
        }

        /// <summary>
        /// Opens the package at <paramref name="path"/>.
        /// </summary>
        /// <exception cref="MsiOpenDatabaseException">The file is missing or no database.</exception>
        public void Load(string path)
        {
            if (!File.Exists(path))
            {
                throw new MsiOpenDatabaseException(string.Format("The file '{0}' does not exist.", path));
            }

            bool readOnly = !IsWritable(path);
            uint handle;
            uint result = MsiPInvoke.MsiOpenDatabaseW(path, readOnly ? MsiPInvoke.MsiDbOpenReadOnly : MsiPInvoke.MsiDbOpenTransact, out handle);
            if (result != MsiPInvoke.ErrorSuccess)
            {
                throw new MsiOpenDatabaseException(string.Format("The file '{0}' could not be opened as a Windows Installer database (error {1}).", path, result));
            }

            lock (this.SyncRoot)
            {
                this.database = handle;
                this.IsReadOnlyMode = readOnly;
                this.OriginalMsiFilePath = Path.GetFullPath(path);
                this.FileName = Path.GetFileName(path);
                try
                {
                    this.SummaryInformation.Read(handle);
                    this.ReadTables();
                }
                catch (MsiException ex)
                {
                    this.Close();
                    throw new MsiOpenDatabaseException(string.Format("The file '{0}' could not be read.", path), ex);
                }
            }

            this.KeepSelectedTable();
        }

        /// <summary>
        /// Saves the changes: into the package file when <paramref name="path"/> is null (or the
        /// file's own path), else into a copy at <paramref name="path"/>, which the package then
        /// continues from.
        /// </summary>
        /// <exception cref="MsiOriginalFileIOException">The file cannot be written.</exception>
        public void Save(string path)
        {
            lock (this.SyncRoot)
            {
                string target = path == null ? this.OriginalMsiFilePath : Path.GetFullPath(path);
                if (string.Equals(target, this.OriginalMsiFilePath, StringComparison.OrdinalIgnoreCase))
                {
                    if (this.IsReadOnlyMode)
                    {
                        if (path == null)
                        {
                            throw new MsiOriginalFileIOException(string.Format("The package '{0}' was opened read-only.", target));
                        }

                        // The file named to write was opened read-only: it is overwritten anyway.
                        this.OpenForWriting(target);
                    }
                }
                else
                {
                    this.SwitchTo(target);
                }

                try
                {
                    new MsiWriter(this).Write(this.removedTables);
                    this.SummaryInformation.Write(this.database);
                    MsiPInvoke.Check(MsiPInvoke.MsiDatabaseCommit(this.database), "MsiDatabaseCommit");
                }
                catch (MsiException ex)
                {
                    // What was written is dropped with the handle; the changes stay in memory.
                    this.OpenForWriting(this.OriginalMsiFilePath);
                    throw new MsiOriginalFileIOException(string.Format("The package '{0}' could not be written.", target), ex);
                }

                this.AcceptChanges();
                this.UndoRedoHistory.ReloadZeroIndex();
                this.UndoRedoHistory.PackageCode = this.PackageCode;
            }
        }

        /// <summary>
        /// Every table counts as unchanged (a history read back holds the changes).
        /// </summary>
        public void ClearModifiedTables()
        {
            foreach (MsiTable table in this.Tables)
            {
                table.TableState = MsiTableState.NotChanged;
            }
        }

        /// <summary>
        /// Writes the data of a binary cell to a file.
        /// </summary>
        public void SaveBinaryToFile(string tableName, int rowIndex, string columnName, string filePath)
        {
            MsiTable table = this.Tables[tableName];
            MsiRow row = table.Rows[rowIndex];
            MsiColumn column = table.Columns[columnName];
            var binary = row[column.IndexOf] as MsiBinary;
            if (binary != null && binary.FilePath != null)
            {
                File.Copy(binary.FilePath, filePath, true);
                return;
            }

            File.WriteAllBytes(filePath, binary == null ? new byte[0] : this.ReadBinary(row, column));
        }

        /// <summary>
        /// Adds the standard table <paramref name="standardTable"/> with its documented columns;
        /// a table the package has already is returned as it is.
        /// </summary>
        public MsiTable AddPredefinedTable(MsiStandardTables standardTable)
        {
            string name = standardTable.GetTableName();
            MsiTable table = this.Tables[name];
            if (table != null)
            {
                return table;
            }

            TableBase schema;
            if (!TableBase.SchemaStorage.Tables.TryGetValue(name, out schema))
            {
                throw new MsiException(string.Format("No schema is known for the table {0}.", name));
            }

            table = MsiTable.NewTable(this, name, schema.NewColumns());
            this.AddTable(table);
            return table;
        }

        /// <summary>
        /// Reads the tables that are not read yet on a background thread, then raises
        /// <see cref="OnCompletelyLoaded"/> and <see cref="ResetCursorEvent"/> through
        /// <paramref name="dispatcher"/>.
        /// </summary>
        public void LoadToEnd(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
            var thread = new Thread(() =>
            {
                try
                {
                    foreach (MsiTable table in this.Tables.ToList())
                    {
                        table.Load();
                    }
                }
                catch (MsiException ex)
                {
                    Logger.Log(LogLevel.Error, ex, "Unable to load the tables of '{0}'", this.OriginalMsiFilePath);
                }

                this.BuildLookups(dispatcher);
                dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)this.OnLoadedToEnd);
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Closes the package file.
        /// </summary>
        public void Close()
        {
            lock (this.SyncRoot)
            {
                MsiPInvoke.Close(this.database);
                this.database = 0;
            }
        }

        /// <summary>
        /// Asks the views to select <paramref name="table"/>, and <paramref name="row"/> and
        /// <paramref name="column"/> in it when given.
        /// </summary>
        public void SelectMsiTable(MsiTable table, MsiRow row, MsiColumn column)
        {
            if (this.SelectTable != null)
            {
                this.SelectTable(table, row, column);
            }
        }

        public void SetStatus(string status)
        {
            if (this.StatusChanged != null)
            {
                this.StatusChanged(status);
            }
        }

        /// <summary>
        /// Runs <paramref name="action"/> on the thread of the dispatcher the package loads with,
        /// or here when it has none.
        /// </summary>
        internal void OnDispatcher(Action action)
        {
            if (this.dispatcher == null || this.dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                this.dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
            }
        }

        public void OnTableListChanged(TableListChangedEventArgs e)
        {
            if (this.TableListChanged != null)
            {
                this.TableListChanged(this, e);
            }
        }

        internal void OnMsiChanged(MsiTable table, MsiRow row, MsiColumn column, MsiChangeType changeType)
        {
            if (this.MsiChanged != null)
            {
                this.MsiChanged(table, row, column, changeType);
            }
        }

        /// <summary>
        /// Adds a table that is new to the package, or puts back one taken out.
        /// </summary>
        internal void AddTable(MsiTable table)
        {
            this.removedTables.Remove(table);
            this.Tables.Add(table);
            table.TableState = table.IsInDatabase ? MsiTableState.NotChanged : MsiTableState.New;
            this.OnTableStateChanged(table, MsiTableState.New);
            this.OnDispatcher(() => this.OnTableListChanged(new TableListChangedEventArgs(table, null, null, TableListChangeType.Add)));
            this.OnMsiChanged(table, null, null, MsiChangeType.Change);
        }

        /// <summary>
        /// Takes a table out of the package; one that is in the file is dropped when saving.
        /// </summary>
        internal void RemoveTable(MsiTable table)
        {
            this.Tables.Remove(table);
            if (table.IsInDatabase)
            {
                this.removedTables.Add(table);
            }

            this.KeepSelectedTable();
            this.OnTableStateChanged(table, MsiTableState.Removed);
            this.OnMsiChanged(table, null, null, MsiChangeType.TableDelete);
        }

        /// <summary>
        /// A table of the package stays selected: the first by name when the selected one is gone.
        /// </summary>
        private void KeepSelectedTable()
        {
            if (this.Tables[this.SelectedTable] == null)
            {
                this.SelectedTable = this.Tables.Select(table => table.TableName).OrderBy(name => name, StringComparer.CurrentCulture).FirstOrDefault();
            }
        }

        /// <summary>
        /// Runs a statement, with <paramref name="parameters"/> for its "?" markers.
        /// </summary>
        internal void Execute(string sql, params object[] parameters)
        {
            this.Query(sql, null, parameters);
        }

        /// <summary>
        /// The data of a binary cell as it is in the package, found by the row's keys.
        /// </summary>
        internal byte[] ReadStream(MsiTable table, object[] keys, MsiColumn column)
        {
            byte[] data = new byte[0];
            this.Query(
                string.Format("SELECT `{0}` FROM `{1}` WHERE {2}", column.ColumnName, table.TableName, string.Join(" AND ", table.KeyColumns.Select(key => "`" + key.ColumnName + "` = ?"))),
                record => data = MsiPInvoke.ReadStream(record, 1),
                keys);
            return data;
        }

        /// <summary>
        /// The data of a binary cell: the file that holds it when it is set, otherwise the
        /// stream in the package (found by the row's keys as read).
        /// </summary>
        internal byte[] ReadBinary(MsiRow row, MsiColumn column)
        {
            var binary = (MsiBinary)row[column.IndexOf];
            return binary.FilePath != null ? File.ReadAllBytes(binary.FilePath) : this.ReadStream(row.Table, row.KeyValues(row.OriginalValues), column);
        }

        internal void OnTableStateChanged(MsiTable table, MsiTableState state)
        {
            if (this.TableStateChanged != null)
            {
                this.TableStateChanged(this, new TableStateChangedEventArgs(table, state));
            }
        }

        internal void OnRefreshTables()
        {
            if (this.RefreshTables != null)
            {
                this.RefreshTables(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Reads the values of every row of <paramref name="table"/> from the package.
        /// </summary>
        internal IEnumerable<object[]> ReadRows(MsiTable table)
        {
            var rows = new List<object[]>();
            this.Query(string.Format("SELECT * FROM `{0}`", table.TableName), record => rows.Add(ReadValues(record, table.Columns)));
            return rows;
        }

        private static object[] ReadValues(uint record, MsiColumnCollection columns)
        {
            var values = new object[columns.Count];
            foreach (MsiColumn column in columns)
            {
                values[column.IndexOf] = ReadField(record, (uint)column.IndexOf + 1, column.DataType);
            }

            return values;
        }

        /// <summary>
        /// Runs a query on the package and hands each fetched record to <paramref name="onRecord"/>
        /// (none for a statement that fetches nothing).
        /// </summary>
        internal void Query(string sql, Action<uint> onRecord, params object[] parameters)
        {
            lock (this.SyncRoot)
            {
                Query(this.database, sql, onRecord, parameters);
            }
        }

        /// <summary>
        /// Runs a query on the database <paramref name="database"/>, as the instance method does
        /// on the package.
        /// </summary>
        internal static void Query(uint database, string sql, Action<uint> onRecord, params object[] parameters)
        {
            uint view;
            MsiPInvoke.Check(MsiPInvoke.MsiDatabaseOpenViewW(database, sql, out view), "MsiDatabaseOpenView: " + sql);
            uint parameterRecord = parameters.Length == 0 ? 0 : CreateRecord(parameters);
            try
            {
                MsiPInvoke.Check(MsiPInvoke.MsiViewExecute(view, parameterRecord), "MsiViewExecute: " + sql);
                uint record;
                while (onRecord != null && MsiPInvoke.MsiViewFetch(view, out record) == MsiPInvoke.ErrorSuccess)
                {
                    try
                    {
                        onRecord(record);
                    }
                    finally
                    {
                        MsiPInvoke.Close(record);
                    }
                }

                MsiPInvoke.MsiViewClose(view);
            }
            finally
            {
                MsiPInvoke.Close(parameterRecord);
                MsiPInvoke.Close(view);
            }
        }

        /// <summary>
        /// A record holding <paramref name="values"/>: numbers, text, files of binary cells; a
        /// DBNull field stays null.
        /// </summary>
        private static uint CreateRecord(object[] values)
        {
            uint record = MsiPInvoke.MsiCreateRecord((uint)values.Length);
            for (uint field = 1; field <= values.Length; field++)
            {
                object value = values[field - 1];
                uint result = MsiPInvoke.ErrorSuccess;
                if (value is short || value is int)
                {
                    result = MsiPInvoke.MsiRecordSetInteger(record, field, Convert.ToInt32(value));
                }
                else if (value is MsiBinary)
                {
                    result = MsiPInvoke.MsiRecordSetStreamW(record, field, ((MsiBinary)value).FilePath);
                }
                else if (value is string)
                {
                    result = MsiPInvoke.MsiRecordSetStringW(record, field, (string)value);
                }

                if (result != MsiPInvoke.ErrorSuccess)
                {
                    MsiPInvoke.Close(record);
                    MsiPInvoke.Check(result, "MsiRecordSet");
                }
            }

            return record;
        }

        private static object ReadField(uint record, uint field, Type dataType)
        {
            if (MsiPInvoke.MsiRecordIsNull(record, field))
            {
                return DBNull.Value;
            }

            if (dataType == typeof(short))
            {
                return (short)MsiPInvoke.MsiRecordGetInteger(record, field);
            }

            if (dataType == typeof(int))
            {
                return MsiPInvoke.MsiRecordGetInteger(record, field);
            }

            if (dataType == typeof(MsiBinary))
            {
                return new MsiBinary { Size = MsiPInvoke.MsiRecordDataSize(record, field) };
            }

            return MsiPInvoke.GetString(record, field);
        }

        /// <summary>
        /// Whether the file can be opened for writing; a file marked read-only cannot.
        /// </summary>
        private static bool IsWritable(string path)
        {
            if ((File.GetAttributes(path) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                return false;
            }

            try
            {
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    return true;
                }
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Copies the package to <paramref name="target"/> and goes on with the copy.
        /// </summary>
        private void SwitchTo(string target)
        {
            try
            {
                File.Copy(this.OriginalMsiFilePath, target, true);
            }
            catch (Exception ex)
            {
                throw new MsiOriginalFileIOException(string.Format("The package could not be written to '{0}'.", target), ex);
            }

            this.OpenForWriting(target);
        }

        /// <summary>
        /// Opens <paramref name="target"/> (made writable) for writing in place of the present handle.
        /// </summary>
        private void OpenForWriting(string target)
        {
            uint handle;
            try
            {
                File.SetAttributes(target, File.GetAttributes(target) & ~FileAttributes.ReadOnly);
            }
            catch (Exception ex)
            {
                throw new MsiOriginalFileIOException(string.Format("The package '{0}' cannot be written.", target), ex);
            }

            uint result = MsiPInvoke.MsiOpenDatabaseW(target, MsiPInvoke.MsiDbOpenTransact, out handle);
            if (result != MsiPInvoke.ErrorSuccess)
            {
                throw new MsiOriginalFileIOException(string.Format("The package '{0}' could not be opened for writing (error {1}).", target, result));
            }

            MsiPInvoke.Close(this.database);
            this.database = handle;
            this.OriginalMsiFilePath = target;
            this.FileName = Path.GetFileName(target);
            this.IsReadOnlyMode = false;
        }

        /// <summary>
        /// After a save, the package file holds every change.
        /// </summary>
        private void AcceptChanges()
        {
            this.removedTables.Clear();
            this.AcceptStreams();
            this.SummaryInformation.AcceptChanges();
            foreach (MsiTable table in this.Tables.Where(table => !table.IsTableloading))
            {
                table.AcceptChanges();
            }
        }

        private void ReadTables()
        {
            this.Tables.Clear();
            var names = new List<string>();
            this.Query("SELECT `Name` FROM `_Tables`", record => names.Add(MsiPInvoke.GetString(record, 1)));
            foreach (string name in names)
            {
                // One pass counts the rows, and keeps those of a small table, which is read with them.
                MsiColumnCollection columns = this.ReadColumns(name);
                var rows = new List<object[]>();
                int count = 0;
                this.Query(string.Format("SELECT * FROM `{0}`", name), record =>
                {
                    if (count++ < SmallTableRowCount)
                    {
                        rows.Add(ReadValues(record, columns));
                    }
                });

                var table = new MsiTable(this, name, columns, count);
                this.Tables.Add(table);
                if (count < SmallTableRowCount)
                {
                    table.Load(rows);
                }
            }
        }

        private MsiColumnCollection ReadColumns(string tableName)
        {
            uint keysRecord;
            MsiPInvoke.Check(MsiPInvoke.MsiDatabaseGetPrimaryKeysW(this.database, tableName, out keysRecord), "MsiDatabaseGetPrimaryKeys: " + tableName);
            var keys = new HashSet<string>();
            try
            {
                uint keyCount = MsiPInvoke.MsiRecordGetFieldCount(keysRecord);
                for (uint field = 1; field <= keyCount; field++)
                {
                    keys.Add(MsiPInvoke.GetString(keysRecord, field));
                }
            }
            finally
            {
                MsiPInvoke.Close(keysRecord);
            }

            uint view;
            MsiPInvoke.Check(MsiPInvoke.MsiDatabaseOpenViewW(this.database, string.Format("SELECT * FROM `{0}`", tableName), out view), "MsiDatabaseOpenView: " + tableName);
            uint names = 0;
            uint types = 0;
            try
            {
                MsiPInvoke.Check(MsiPInvoke.MsiViewGetColumnInfo(view, MsiPInvoke.MsiColInfoNames, out names), "MsiViewGetColumnInfo");
                MsiPInvoke.Check(MsiPInvoke.MsiViewGetColumnInfo(view, MsiPInvoke.MsiColInfoTypes, out types), "MsiViewGetColumnInfo");
                var columns = new List<MsiColumn>();
                uint count = MsiPInvoke.MsiRecordGetFieldCount(names);
                for (uint field = 1; field <= count; field++)
                {
                    string name = MsiPInvoke.GetString(names, field);
                    columns.Add(new MsiColumn(name, new MsiColumnInfo(MsiPInvoke.GetString(types, field)), (int)field - 1, keys.Contains(name)));
                }

                return new MsiColumnCollection(columns);
            }
            finally
            {
                MsiPInvoke.Close(names);
                MsiPInvoke.Close(types);
                MsiPInvoke.Close(view);
            }
        }

        private void OnLoadedToEnd()
        {
            this.IsLoading = false;
            this.OnRefreshTables();
            if (this.OnCompletelyLoaded != null)
            {
                this.OnCompletelyLoaded(this, EventArgs.Empty);
            }

            if (this.ResetCursorEvent != null)
            {
                this.ResetCursorEvent();
            }
        }
    }
}
