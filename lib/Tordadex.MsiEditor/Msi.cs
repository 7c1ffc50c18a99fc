using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Tordadex.Common.Logging;
using Tordadex.MsiEditor.Exceptions;
using Tordadex.MsiEditor.Lookup.ConfigurationXmlStructure;
using Tordadex.MsiEditor.UndoRedo;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// One open package. <see cref="Load"/> opens the file (transacted, or read-only when the file
    /// cannot be written), reads the summary information, the tables, their columns and keys,
    /// and the rows of the small tables; <see cref="LoadToEnd"/> reads the other tables in the
    /// background. Changes are kept in memory until the package is saved.
    /// </summary>
    public class Msi
    {
        /// <summary>
        /// Tables with fewer rows than this are read when the package opens.
        /// </summary>
        private const int SmallTableRowCount = 1000;

        private uint database;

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

            foreach (MsiTable table in this.Tables.Where(table => table.RowCountInDataBase < SmallTableRowCount))
            {
                table.Load();
            }
        }

        /// <summary>
        /// Reads the tables that are not read yet on a background thread, then raises
        /// <see cref="OnCompletelyLoaded"/> and <see cref="ResetCursorEvent"/> through
        /// <paramref name="dispatcher"/>.
        /// </summary>
        public void LoadToEnd(Dispatcher dispatcher)
        {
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

        public void OnTableListChanged(TableListChangedEventArgs e)
        {
            if (this.TableListChanged != null)
            {
                this.TableListChanged(this, e);
            }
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
            this.Query(string.Format("SELECT * FROM `{0}`", table.TableName), record =>
            {
                var values = new object[table.Columns.Count];
                foreach (MsiColumn column in table.Columns)
                {
                    values[column.IndexOf] = ReadField(record, (uint)column.IndexOf + 1, column.DataType);
                }

                rows.Add(values);
            });
            return rows;
        }

        /// <summary>
        /// Runs a query on the package and hands each fetched record to <paramref name="onRecord"/>.
        /// </summary>
        internal void Query(string sql, Action<uint> onRecord)
        {
            lock (this.SyncRoot)
            {
                uint view;
                MsiPInvoke.Check(MsiPInvoke.MsiDatabaseOpenViewW(this.database, sql, out view), "MsiDatabaseOpenView: " + sql);
                try
                {
                    MsiPInvoke.Check(MsiPInvoke.MsiViewExecute(view, 0), "MsiViewExecute: " + sql);
                    uint record;
                    while (MsiPInvoke.MsiViewFetch(view, out record) == MsiPInvoke.ErrorSuccess)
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
                    MsiPInvoke.Close(view);
                }
            }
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

        private void ReadTables()
        {
            this.Tables.Clear();
            var names = new List<string>();
            this.Query("SELECT `Name` FROM `_Tables`", record => names.Add(MsiPInvoke.GetString(record, 1)));
            foreach (string name in names)
            {
                this.Tables.Add(new MsiTable(this, name, this.ReadColumns(name), this.CountRows(name)));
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

        private int CountRows(string tableName)
        {
            int count = 0;
            this.Query(string.Format("SELECT * FROM `{0}`", tableName), record => count++);
            return count;
        }

        private void OnLoadedToEnd()
        {
            this.IsLoading = false;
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
