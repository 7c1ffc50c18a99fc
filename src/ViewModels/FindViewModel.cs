/*
 * Drives a find-and-replace panel over the tables of an Msi. Construction and Update build
 * checkable lists of the distinct table names and column names, each sorted and headed by a
 * translated "all" entry that starts checked. Find and FindPreviouse choose one of four search
 * paths from whether those "all" entries are checked; every path tests cell text through
 * CheckValue and moves the row and column fields, which hold the current match and the point the
 * next search resumes from. Replace edits the current match through an undoable EditCellOperation
 * and searches on, while ReplaceAll scans the chosen tables and records its edits as one
 * ReplaceAllOperation. Failures are reported through ErrorText.
 */
using System;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Wpf.Helpers;
using Tordadex.MsiEditor.Wpf.Notifications;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Tordadex.Common.Logging;
using Tordadex.MsiEditor.UndoRedo;
using Tordadex.MsiEditor.Wpf.Commands;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    public class FindViewModel : ViewModelBase
    {
        #region Values of private fiels

        /// <summary>
        /// Backing value for ErrorMassegeVisibility. The getter ignores it and reports Collapsed
        /// while ErrorText is null or empty, so it only matters once an error text is set.
        /// </summary>
        private Visibility errorMassegeVisibility;
        private string errorText;
        /// <summary>
        /// Set by IsValid when a replacement would give a key column a key that already exists in
        /// the table, and read by ReplaceAll to show the duplicate-rows message. Only
        /// ResetErrorKeys, which the constructor calls, sets it back to false.
        /// </summary>
        private bool isDublicateKeyError;
        private Msi msi;
        private string selectedTableName;
        private string selectedColumnName;
        /// <summary>
        /// One instance for the object's lifetime. Intialize clears and refills it, so the Columns
        /// property keeps handing the same collection to bindings.
        /// </summary>
        private readonly ObservableCollection<Column> listOfcolumns;
        /// <summary>
        /// Unlike the column list, Intialize replaces this collection with a new, sorted one and
        /// assigns that to Tables.
        /// </summary>
        private ObservableCollection<Table> listOftables;
        public delegate void UpdateSizeHendler(bool IsCollapsedStatus);
        /// <summary>
        /// The current match. Every call in this class passes row and column by ref to the search
        /// helpers, so a helper's irow and icolumn are these very fields, and checks on row inside
        /// a helper see the helper's own changes. Both null means the next search starts from the
        /// first cell, or from the last when going backwards.
        /// </summary>
        private MsiRow row;
        private MsiColumn column;
        private WindowState state;
        /// <summary>
        /// Rebuilt from Query by CheckValue each time a cell is tested with UseRegex on.
        /// </summary>
        private Regex regex;

        #endregion
        #region Values of property

        private Command findCommand;
        private Command findPreviouseCommand;
        private Command replaceCommand;
        private Command replaceAllCommand;
        /// <summary>
        /// Created on the first read of UndoCommand and reused after that; RedoCommand caches its
        /// command the same way.
        /// </summary>
        private Command undoCommand;
        private Command redoCommand;

        #endregion
        #region Private field

        /// <summary>
        /// Written as a side effect of reading SelectedTableName, and SelectionIndexColumn likewise
        /// from SelectedColumnName, each with a change notification.
        /// </summary>
        private int selectionIndexTable;
        private int selectionIndexColumn;
        /// <summary>
        /// Set to true when Find or FindPreviouse makes the collapsed form visible to show an
        /// error; nothing in this class sets it back.
        /// </summary>
        public bool IsWindowShowing;
        /// <summary>
        /// Raised by CheckValue when Query does not compile as a regular expression. Each scanning
        /// loop stops as soon as it sees it, and Find, FindPreviouse and ReplaceAll clear it after
        /// their search.
        /// </summary>
        private bool WrongRegexValue;
        #endregion

        #region Event
        public event UpdateSizeHendler UpdateSizeEvent;
        #endregion

        /// <summary>
        /// Intialize reads the tables of msi, so the field is assigned before the lists are built.
        /// </summary>
        public FindViewModel(Msi msi)
        {
            this.msi = msi;
            listOfcolumns = new ObservableCollection<Column>();
            listOftables = new ObservableCollection<Table>();


            ResetErrorKeys();
            Intialize();
        }

        #region Properties

        public int SelectionIndexColumn
        {
            get
            {
                return selectionIndexColumn;
            }

            set
            {
                selectionIndexColumn = value;
                OnPropertyChanged("SelectionIndexColumn");
            }
        }

        /// <summary>
        /// Set to true by Intialize; CanFindIt keeps searching disabled while it is false.
        /// </summary>
        public bool IsAnyViewModelPresent { get; set; }

        public int SelectionIndexTable
        {
            get
            {
                return selectionIndexTable;
            }

            set
            {
                selectionIndexTable = value;
                OnPropertyChanged("SelectionIndexTable");
            }
        }

        /// <summary>
        /// A plain notifying string; Find and FindPreviouse replace a null value with the
        /// translated all-tables text before searching.
        /// </summary>
        public string SelectedTable
        {
            get { return selectedTableName; }
            set
            {
                selectedTableName = value;
                OnPropertyChanged("SelectedTable");
            }
        }
        public string SelectedColumn
        {
            get { return selectedColumnName; }
            set
            {
                selectedColumnName = value;
                OnPropertyChanged("SelectedColumn");
            }
        }
        /// <summary>
        /// Replaced as a whole by Intialize, which is why Update raises a change notification for
        /// it.
        /// </summary>
        public ObservableCollection<Table> Tables
        {
            get;
            set;
        }
        /// <summary>
        /// Always the same collection; its first entry is the translated all-columns item.
        /// </summary>
        public ObservableCollection<Column> Columns
        {
            get
            {
                return listOfcolumns;
            }

        }
        /// <summary>
        /// Text to look for. With UseRegex it is a regular expression pattern, and a null or empty
        /// value makes Find and FindPreviouse return at once.
        /// </summary>
        public string Query { get; set; }
        /// <summary>
        /// Replacement text. While it is null or empty CanReplace is false, so both replace
        /// commands stay disabled.
        /// </summary>
        public string QueryToReplace { get; set; }
        /// <summary>
        /// Returns the name of the first checked table and records its position in
        /// SelectionIndexTable; with nothing checked it falls back to entry 0, the all-tables item.
        /// For example, with entries [all, A, B] and only B checked, the index becomes 2 and "B" is
        /// returned.
        /// </summary>
        public string SelectedTableName
        {
            get
            {
                if (Tables == null || Tables.Count == 0)
                {
                    return string.Empty;
                }
                var table = Tables.FirstOrDefault(item => item.Cheked);
                if (table != null)
                {
                    SelectionIndexTable = Tables.IndexOf(table);
                    return table.TableName;
                }
                SelectionIndexTable = 0;
                return Tables[0].TableName;
            }

        }

        /// <summary>
        /// Same rule for columns: the first checked entry wins and its index goes to
        /// SelectionIndexColumn; with none checked, entry 0, the all-columns item, is returned.
        /// </summary>
        public string SelectedColumnName
        {
            get
            {
                if (Columns == null || Columns.Count == 0)
                {
                    return string.Empty;
                }
                var column = Columns.FirstOrDefault(item => item.Cheked);
                if (column != null)
                {
                    SelectionIndexColumn = Columns.IndexOf(column);
                    return column.Name;
                }
                SelectionIndexColumn = 0;
                return Columns[0].Name;
            }

        }
        /// <summary>
        /// Runs Find; the command is enabled only while CanFindIt holds.
        /// </summary>
        public Command FindCommand
        {
            get
            {
                return findCommand ?? new Command(param => Find(), (param) => CanFindIt());
            }
        }
        /// <summary>
        /// FindPreviouse checks Query itself and returns without searching when it is empty.
        /// </summary>
        public Command FindPreviouseCommand
        {
            get
            {
                return findPreviouseCommand ?? new Command(param => FindPreviouse(), null);
            }
        }
        /// <summary>
        /// Replace and ReplaceAll share CanReplace, which also needs CanFindIt and a writable Msi.
        /// </summary>
        public Command ReplaceCommand
        {
            get
            {
                return replaceCommand ?? new Command(param => Replace(), (parameter) => CanReplace());
            }
        }
        public Command ReplaceAllCommand
        {
            get
            {
                return replaceAllCommand ?? new Command(param => ReplaceAll(), (par) => CanReplace());
            }
        }
        /// <summary>
        /// Enabled while the Msi's undo history has something to undo.
        /// </summary>
        public Command UndoCommand
        {
            get
            {
                return undoCommand ?? (undoCommand = new Command(param => Undo(), (canExecute) => CanUndo()));
            }
        }
        public Command RedoCommand
        {
            get
            {
                return redoCommand ?? (redoCommand = new Command(param => Redo(), (canExecute) => CanRedo()));
            }
        }
        /// <summary>
        /// Null counts as unchecked wherever CheckValue and PrepareStringReplace read it.
        /// </summary>
        public bool? UseRegex
        {
            get;
            set;
        }
        /// <summary>
        /// MatchWholeWord and MatchCase are consulted only when UseRegex is off; a regular
        /// expression search and its replacement ignore both.
        /// </summary>
        public bool? MatchWholeWord
        {
            get;
            set;
        }
        /// <summary>
        /// With MatchCase true and MatchWholeWord off, CheckValue accepts only a cell equal to
        /// Query, not one that merely contains it.
        /// </summary>
        public bool? MatchCase
        {
            get;
            set;
        }
        /// <summary>
        /// Setting the text also sets ErrorMassegeVisibility, Visible for any non-empty text and
        /// Collapsed otherwise, before notifying.
        /// </summary>
        public string ErrorText
        {
            get
            {
                return errorText;
            }
            set
            {
                errorText = value;
                ErrorMassegeVisibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
                OnPropertyChanged("ErrorText");
            }
        }

        /// <summary>
        /// The setter raises no notification, so Find and FindPreviouse call
        /// OnPropertyChanged("FormVisibility") themselves after changing it.
        /// </summary>
        public Visibility FormVisibility
        {
            get;
            set;
        }
        public Visibility ErrorMassegeVisibility
        {
            get
            {
                if (string.IsNullOrEmpty(ErrorText))
                {
                    return Visibility.Collapsed;
                }
                return errorMassegeVisibility;
            }
            set
            {
                errorMassegeVisibility = value;
                OnPropertyChanged("ErrorMassegeVisibility");
            }
        }
        #endregion
        #region Methods
        /// <summary>
        /// Rebuilds both lists from the current msi and clears the search position. Column names
        /// are gathered across all tables, skipping empty names and names already taken, then
        /// sorted by Column's own comparison; tables with columns (Id, Name) and (Id, Value) give
        /// Id, Name and Value once each, after the all-columns entry.
        /// </summary>
        private void Intialize()
        {
            FormVisibility = Visibility.Collapsed;
            ErrorText = string.Empty;
            listOfcolumns.Clear();
            var columns = new List<Column>();
            foreach (MsiTable table in msi.Tables)
            {
                foreach (MsiColumn icolumn in table.Columns)
                {
                    var column = new Column
                                     {
                                         Name = icolumn.ColumnName
                                     };
                    // Exists compares names with Equals, so the test is case-sensitive and "Name"
                    // and "name" would both be listed.
                    if (!columns.Exists(x => x.Name.Equals(icolumn.ColumnName)) && !string.IsNullOrEmpty(icolumn.ColumnName))
                    {
                        columns.Add(column);
                    }
                }
            }
            columns.Sort();
            foreach (var tableView in columns)
            {
                listOfcolumns.Add(tableView);
            }

            // Inserted after the sort so it stays at index 0; ReplaceAll relies on the first
            // checked column being this entry whenever it is checked.
            var tableAll = new Column
                               {
                                   Name = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("AllColumnsText"),
                                   Cheked = true
                               };

            listOfcolumns.Insert(0, tableAll);
            listOftables = new ObservableCollection<Table>();

            // Table names are kept once each: the first table fills the empty list, and later ones
            // are added only when no entry with the same name exists.
            foreach (MsiTable table in msi.Tables)
            {
                var tab = new Table { TableName = table.TableName };
                if (listOftables.Count == 0)
                {
                    listOftables.Add(tab);
                }
                else if (listOftables.Where(x => x.TableName.Equals(tab.TableName)).ToList().Count == 0)
                {
                    listOftables.Add(tab);
                }
            }

            var allTable = new Table
                               {
                                   TableName = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("AllTablesText"),
                                   Cheked = true
                               };
            listOftables.OrderBy(x => x.TableName);
            // The sorted copy becomes a new collection, and the all-tables entry, checked by
            // default, goes in front of it.
            var list = listOftables.ToList();
            list.Sort();
            listOftables = new ObservableCollection<Table>(list);
            listOftables.Insert(0, allTable);
            Tables = listOftables;
            IsAnyViewModelPresent = true;
            // Forgets any match from the previous data so the next search starts from the
            // beginning.
            if (row != null)
            {
                row = null;
            }
            if (column != null)
            {
                column = null;
            }
        }
        private void ResetErrorKeys()
        {
            isDublicateKeyError = false;
        }
        /// <summary>
        /// Searches only the checked columns of the given tables, in list order. With no current
        /// row it takes, per table, the first checked column the table has, scans it top to bottom
        /// and then the later checked columns. With a current row it continues down the current
        /// column, then the later checked columns of that table, then recurses into the tables
        /// after it in the list.
        /// </summary>
        private void FindOnColumn(List<MsiTable> tables, ref MsiRow irow, ref MsiColumn icolumn)
        {
            if (string.IsNullOrEmpty(SelectedColumn) || tables.Count == 0)
            {
                return;
            }
            // A position in a table outside this list counts as no position, so the search
            // restarts at the first table of the list; this also guarantees the IndexOf below
            // finds the table.
            if (irow != null && !tables.Contains(irow.Table))
            {
                irow = null;
                icolumn = null;
            }

            var listOfEnabledColumns = Columns.Where(x => x.Cheked).ToList();
            // Example: checked columns [Name, Value] and a table with both. Name is scanned from
            // row 0; if nothing matches, its index 0 in the list is found from column, and the
            // while loop scans Value next.
            if (irow == null)
            {
                foreach (MsiTable table in tables)
                {
                    foreach (var column in listOfEnabledColumns)
                    {
                        // When the lookup yields null the table lacks that column and the next
                        // checked column is tried.
                        icolumn = table.Columns[column.Name];
                        if (icolumn != null)
                        {
                            if (irow != null)
                            {
                                break;
                            }
                            FindOnColumnFromBegin(table, ref irow, ref icolumn);
                            break;
                        }
                    }

                    // row and column here are the fields that irow and icolumn alias, so this sees
                    // the result of the scan just made.
                    if (row == null && column != null)
                    {
                        var index = listOfEnabledColumns.Find(x => x.Name.Equals(column.ColumnName));
                        int ind = listOfEnabledColumns.IndexOf(index);
                        while (ind + 1 < listOfEnabledColumns.Count)
                        {
                            icolumn = table.Columns[listOfEnabledColumns[ind = ind + 1].Name];
                            if (icolumn != null)
                            {
                                FindOnColumnFromBegin(table, ref irow, ref icolumn);
                                if (row != null)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    if (row != null)
                    {
                        break;
                    }
                }
            }
            else
            {
                // Without a current column there is no place within the row to resume from, so
                // nothing is searched.
                if (column == null)
                {
                    return;
                }
                int index = tables.IndexOf(irow.Table);
                var indexOfColumn = listOfEnabledColumns.Find(x => x.Name.Equals(column.ColumnName));

                // FindOnColumnFromCurent resets row to null when the column has nothing further
                // down, which sends the search on to the later columns and tables below.
                FindOnColumnFromCurent(tables[index], ref irow, ref icolumn);
                if (row == null)
                {
                    int i = listOfEnabledColumns.IndexOf(indexOfColumn);
                    while (i + 1 < listOfEnabledColumns.Count)
                    {
                        icolumn = tables[index].Columns[listOfEnabledColumns[i = i + 1].Name];
                        if (icolumn != null)
                        {
                            FindOnColumnFromBegin(tables[index], ref irow, ref icolumn);
                            if (row != null)
                            {
                                break;
                            }
                        }
                    }
                }

                // The tables after the current one are searched through a recursive call on the
                // shorter list; since row is null by then, that call starts each table from the
                // top.
                if (row == null)
                {
                    var listOfTables = new List<MsiTable>();
                    for (int i = index + 1; i < tables.Count; i++)
                    {
                        listOfTables.Add(tables[i]);
                    }
                    FindOnColumn(listOfTables, ref irow, ref icolumn);
                }
            }
        }

        /// <summary>
        /// Backward counterpart of FindOnColumn: the checked columns are walked in reverse and each
        /// is scanned bottom to top. FindPreviouse passes the tables already reversed, so the
        /// "following" tables in this list are the earlier tables of the Msi.
        /// </summary>
        private void FindOnColumnPreviouse(List<MsiTable> tables, ref MsiRow irow, ref MsiColumn icolumn)
        {
            if (string.IsNullOrEmpty(SelectedColumn) || tables.Count == 0)
            {
                return;
            }
            if (irow != null && !tables.Contains(irow.Table))
            {
                irow = null;
                icolumn = null;
            }

            var listOfEnabledColumns = Columns.Where(x => x.Cheked).ToList();
            // Reversed so the last checked column is searched first and the while loops below step
            // to earlier columns.
            listOfEnabledColumns.Reverse();
            if (irow == null)
            {
                for (int index = 0; index < tables.Count; index++)
                {
                    foreach (var column in listOfEnabledColumns)
                    {
                        icolumn = tables[index].Columns[column.Name];
                        if (icolumn != null)
                        {
                            if (irow != null)
                            {
                                break;
                            }
                            FindOnColumnFromEnd(tables[index], ref irow, ref icolumn);
                            break;
                        }
                    }

                    if (row == null && column != null)
                    {
                        var template = listOfEnabledColumns.Find(x => x.Name.Equals(column.ColumnName));
                        int i = listOfEnabledColumns.IndexOf(template);
                        while (i + 1 < listOfEnabledColumns.Count)
                        {
                            icolumn = tables[index].Columns[listOfEnabledColumns[i = i + 1].Name];
                            if (icolumn != null)
                            {
                                FindOnColumnFromEnd(tables[index], ref irow, ref icolumn);
                                if (row != null)
                                {
                                    break;
                                }
                            }
                        }
                    }

                    if (row != null)
                    {
                        break;
                    }
                }
            }
            else
            {
                if (column == null)
                {
                    return;
                }
                int indexOfTalbe = tables.IndexOf(irow.Table);
                var template = listOfEnabledColumns.Find(x => x.Name.Equals(column.ColumnName));

                // Continues up the current column from the row above the match, then scans the
                // earlier checked columns from their bottom rows.
                FindOnColumnFromCurentPreviouse(tables[indexOfTalbe], ref irow, ref icolumn);
                if (row == null)
                {
                    int i = listOfEnabledColumns.IndexOf(template);
                    while (i + 1 < listOfEnabledColumns.Count)
                    {
                        icolumn = tables[indexOfTalbe].Columns[listOfEnabledColumns[i = i + 1].Name];
                        if (icolumn != null)
                        {
                            FindOnColumnFromEnd(tables[indexOfTalbe], ref irow, ref icolumn);
                            if (row != null)
                            {
                                break;
                            }
                        }
                    }
                }

                if (row == null)
                {
                    var listOfTables = new List<MsiTable>();
                    for (int i = indexOfTalbe + 1; i < tables.Count; i++)
                    {
                        listOfTables.Add(tables[i]);
                    }
                    FindOnColumnPreviouse(listOfTables, ref irow, ref icolumn);
                }
            }
        }

        /// <summary>
        /// Continues down one column from the row after irow, using irow.IndexOf as the row
        /// position and icolumn.IndexOf as the cell position. irow is reset to null on every step,
        /// so leaving the loop without a match returns null; with 5 rows and irow at 2 it checks
        /// rows 3 and 4, and with irow at 4 it returns null at once.
        /// </summary>
        public void FindOnColumnFromCurent(MsiTable table, ref MsiRow irow, ref MsiColumn icolumn)
        {
            if (irow.IndexOf + 1 == table.Rows.Count)
            {
                irow = null;
                return;
            }
            for (int index = irow.IndexOf + 1; index < table.Rows.Count; index++)
            {
                irow = null;
                var value = table.Rows[index][icolumn.IndexOf];
                // DBNull.Value.ToString() is an empty string, so the first test already skips null
                // cells along with empty ones.
                if (string.IsNullOrEmpty(value.ToString()) || value == DBNull.Value)
                {
                    continue;
                }
                if (CheckValue(value.ToString()))
                {
                    irow = table.Rows[index];
                    break;

                }
                // A pattern that does not compile fails for every cell alike, so scanning on would
                // find nothing.
                if (WrongRegexValue)
                {
                    break;
                }
            }
        }
        /// <summary>
        /// Steps up from the row above irow to row 0; at row 0 there is nothing earlier and null is
        /// returned at once.
        /// </summary>
        private void FindOnColumnFromCurentPreviouse(MsiTable table, ref MsiRow irow, ref MsiColumn icolumn)
        {
            if (irow.IndexOf - 1 < 0)
            {
                irow = null;
                return;
            }
            for (int index = irow.IndexOf - 1; index >= 0; index--)
            {
                irow = null;
                var value = table.Rows[index][icolumn.IndexOf];
                if (string.IsNullOrEmpty(value.ToString()) || value == DBNull.Value)
                {
                    continue;
                }
                if (CheckValue(value.ToString()))
                {
                    irow = table.Rows[index];
                    break;

                }
                if (WrongRegexValue)
                {
                    break;
                }
            }
        }
        /// <summary>
        /// Scans one column from the first row down and stores the first matching row in irow.
        /// Unlike FindOnColumnFromCurent it leaves irow as passed in when nothing matches, and
        /// every caller here passes null.
        /// </summary>
        public void FindOnColumnFromBegin(MsiTable table, ref MsiRow irow, ref MsiColumn icolumn)
        {
            for (int index = 0; index < table.Rows.Count; index++)
            {
                var value = table.Rows[index][icolumn.IndexOf];
                if (string.IsNullOrEmpty(value.ToString()) || value == DBNull.Value)
                {
                    continue;
                }

                if (CheckValue(value.ToString()))
                {
                    irow = table.Rows[index];
                    break;

                }
                if (WrongRegexValue)
                {
                    break;
                }
            }
        }
        /// <summary>
        /// Same as FindOnColumnFromBegin, starting at the last row and moving up.
        /// </summary>
        private void FindOnColumnFromEnd(MsiTable table, ref MsiRow irow, ref MsiColumn icolumn)
        {
            for (int index = table.Rows.Count - 1; index >= 0; index--)
            {
                var value = table.Rows[index][icolumn.IndexOf];
                if (string.IsNullOrEmpty(value.ToString()) || value == DBNull.Value)
                {
                    continue;
                }

                if (CheckValue(value.ToString()))
                {
                    irow = table.Rows[index];
                    break;

                }
                if (WrongRegexValue)
                {
                    break;
                }
            }
        }
        /// <summary>
        /// Scans the whole table row by row, each row left to right, and returns the first matching
        /// cell through both irow and icolumn; both stay untouched when nothing matches.
        /// </summary>
        private void FindFromBegin(MsiTable table, ref MsiRow irow, ref MsiColumn icolumn)
        {
            for (int index = 0; index < table.Rows.Count; index++)
            {
                for (int i = 0; i < table.Columns.Count; i++)
                {
                    var value = table.Rows[index][i];
                    if (string.IsNullOrEmpty(value.ToString()) || value == DBNull.Value)
                    {
                        continue;
                    }

                    if (CheckValue(value.ToString()))
                    {
                        irow = table.Rows[index];
                        icolumn = table.Columns[i];
                        return;
                    }
                    if (WrongRegexValue)
                    {
                        return;
                    }
                }

            }
        }
        /// <summary>
        /// Reverse of FindFromBegin: last row first, each row right to left.
        /// </summary>
        private void FindFromEnd(MsiTable table, ref MsiRow irow, ref MsiColumn icolumn)
        {
            for (int index = table.Rows.Count - 1; index >= 0; index--)
            {
                for (int i = table.Columns.Count - 1; i >= 0; i--)
                {
                    var value = table.Rows[index][i];
                    if (string.IsNullOrEmpty(value.ToString()) || value == DBNull.Value)
                    {
                        continue;
                    }

                    if (CheckValue(value.ToString()))
                    {
                        irow = table.Rows[index];
                        icolumn = table.Columns[i];
                        return;
                    }
                    if (WrongRegexValue)
                    {
                        return;
                    }
                }

            }
        }
        /// <summary>
        /// Searches every column of the given tables. With no current position, or one in a table
        /// that is not among them, the tables are searched from the start. Otherwise the search
        /// continues from the current cell, then recurses into the tables that follow it in the list.
        /// </summary>
        private void FindRowAndColumn(List<MsiTable> tables, ref MsiRow irow, ref MsiColumn icolumn)
        {
            if (tables.Count == 0)
            {
                return;
            }
            if (irow != null && !tables.Contains(irow.Table))
            {
                irow = null;
                icolumn = null;
            }
            // Each table is searched only while nothing has been found, so the first table in list
            // order with a match wins and the remaining iterations do nothing.
            if (irow == null && icolumn == null)
            {
                foreach (MsiTable msiTable in tables)
                {
                    if (irow == null && icolumn == null)
                    {
                        FindFromBegin(msiTable, ref irow, ref icolumn);
                    }
                }
            }
            else
            {
                // The reset above ensures the current table is in the list, so index is never -1
                // here.
                int index = tables.IndexOf(irow.Table);
                FindFromCurrent(tables[index], ref irow, ref icolumn);
                if (irow == null && icolumn == null)
                {
                    var listOfTables = new List<MsiTable>();
                    for (int i = index + 1; i < tables.Count; i++)
                    {
                        listOfTables.Add(tables[i]);
                    }
                    FindRowAndColumn(listOfTables, ref irow, ref icolumn);
                }
            }
        }

        /// <summary>
        /// Backward counterpart of FindRowAndColumn. FindPreviouse hands it the tables in reverse
        /// order, so recursing into the tables after the current one walks towards the start of the
        /// Msi.
        /// </summary>
        private void FindRowAndColumnPreviouse(List<MsiTable> tables, ref MsiRow irow, ref MsiColumn icolumn)
        {
            if (tables.Count == 0)
            {
                return;
            }
            if (irow != null && !tables.Contains(irow.Table))
            {
                irow = null;
                icolumn = null;
            }

            if (irow == null && icolumn == null)
            {
                foreach (MsiTable msiTable in tables)
                {
                    if (irow == null && icolumn == null)
                    {
                        FindFromEnd(msiTable, ref irow, ref icolumn);
                    }
                }
            }
            else
            {
                int index = tables.IndexOf(irow.Table);
                FindFromCurrentPreviouse(tables[index], ref irow, ref icolumn);
                if (irow == null && icolumn == null)
                {
                    var listOfTables = new List<MsiTable>();
                    for (int i = index + 1; i < tables.Count; i++)
                    {
                        listOfTables.Add(tables[i]);
                    }
                    FindRowAndColumnPreviouse(listOfTables, ref irow, ref icolumn);
                }
            }
        }
        /// <summary>
        /// Resumes after the current cell: first the cells to its right in the same row, then every
        /// later row from its first column. With 3 columns and the match at row 1, column 1, it
        /// checks (1,2), then all of row 2, and so on. With no match it clears both row and column,
        /// which tells callers to go on to the next table.
        /// </summary>
        private void FindFromCurrent(MsiTable table, ref MsiRow irow, ref MsiColumn icolumn)
        {
            int rowIndex = table.Rows.IndexOf(irow);
            // A row not found in this table's rows is treated as row 0.
            if (rowIndex == -1)
            {
                rowIndex = 0;
            }
            // When icolumn is not in the table, IndexOf gives -1 and the first loop covers the
            // whole row.
            int columnIndex = table.Columns.IndexOf(icolumn);
            for (int index = columnIndex + 1; index < table.Columns.Count; index++)
            {
                var value = table.Rows[rowIndex][index];
                if (string.IsNullOrEmpty(value.ToString()) || value == DBNull.Value)
                {
                    continue;
                }
                if (CheckValue(value.ToString()))
                {
                    irow = table.Rows[rowIndex];
                    icolumn = table.Columns[index];
                    return;
                }
                if (WrongRegexValue)
                {
                    return;
                }
            }
            rowIndex++;
            for (int index = rowIndex; index < table.Rows.Count; index++)
            {
                for (int i = 0; i < table.Columns.Count; i++)
                {
                    var value = table.Rows[index][i];
                    if (string.IsNullOrEmpty(value.ToString()) || value == DBNull.Value)
                    {
                        continue;
                    }

                    if (CheckValue(value.ToString()))
                    {
                        irow = table.Rows[index];
                        icolumn = table.Columns[i];
                        return;
                    }
                    if (WrongRegexValue)
                    {
                        return;
                    }
                }
            }
            irow = null;
            icolumn = null;
        }

        /// <summary>
        /// Decides whether one cell's text matches Query under the current options. UseRegex takes
        /// precedence and uses the pattern with default options. Otherwise the tests fall through
        /// in order: whole-word pieces, exact equality of the whole cell under an explicit
        /// MatchCase, and last a case-insensitive substring test that applies only when neither
        /// MatchWholeWord nor MatchCase is on.
        /// </summary>
        private bool CheckValue(string value)
        {
            if (UseRegex != null && UseRegex.Value)
            {
                try
                {
                    // The pattern is rebuilt for every cell that is checked. An ArgumentException
                    // here is the only way WrongRegexValue becomes true, and Find and FindPreviouse
                    // clear the flag again once they have shown the error.
                    regex = new Regex(Query);
                }
                catch (ArgumentException)
                {
                    WrongRegexValue = true;
                    return false;
                }
                if (regex.IsMatch(value))
                {
                    return true;
                }
                return false;
            }
            if (MatchWholeWord != null && MatchWholeWord.Value)
            {
                // Whole-word mode splits the cell on spaces, slashes, backslashes, square brackets
                // and double quotes and compares each piece with Query. For example "Program
                // Files\App" splits into Program, Files and App, so Query "files" matches unless
                // MatchCase is on.
                char[] separators = { ' ', '\\', '/', '[', ']', '"' };
                var list = value.Split(separators);
                // When the cell has no separator a case-sensitive comparison is tried first; the
                // loop below still compares that single piece with case ignored unless MatchCase
                // is on.
                if (list.Length == 1)
                {
                    if (value.Equals(Query))
                    {
                        return true;
                    }
                }

                foreach (string e in list)
                {
                    if (MatchCase != null && MatchCase.Value)
                    {
                        if (e.Equals(Query))
                        {
                            return true;
                        }
                    }
                    else if (e.Equals(Query, StringComparison.CurrentCultureIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            // Also reached when whole-word mode found no matching piece, so the entire cell is
            // then compared with Query.
            if (MatchCase != null && MatchCase.Value)
            {
                if (value.Equals(Query))
                {
                    return true;
                }
            }
            if (MatchCase != null && !MatchCase.Value)
            {
                if (value.Equals(Query, StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
            }
            // A cell that merely contains Query, such as "MyApp" for Query "app", matches only
            // with both MatchWholeWord and MatchCase unchecked or null.
            if ((MatchWholeWord == null || MatchWholeWord.Value == false) && (MatchCase == null || MatchCase.Value == false))
            {
                if (value.ToLower().Contains(Query.ToLower()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Backward counterpart of FindFromCurrent: the cells to the left of the current one, then
        /// every earlier row from its last column. No match clears both row and column.
        /// </summary>
        private void FindFromCurrentPreviouse(MsiTable table, ref MsiRow irow, ref MsiColumn icolumn)
        {
            int rowIndex = table.Rows.IndexOf(irow);
            int columnIndex = table.Columns.IndexOf(icolumn);
            for (int index = columnIndex - 1; index >= 0; index--)
            {
                var value = table.Rows[rowIndex][index];
                if (string.IsNullOrEmpty(value.ToString()) || value == DBNull.Value)
                {
                    continue;
                }
                if (CheckValue(value.ToString()))
                {
                    irow = table.Rows[rowIndex];
                    icolumn = table.Columns[index];
                    return;
                }
                if (WrongRegexValue)
                {
                    return;
                }
            }
            rowIndex--;
            for (int index = rowIndex; index >= 0; index--)
            {
                for (int i = table.Columns.Count - 1; i >= 0; i--)
                {
                    var value = table.Rows[index][i];
                    if (string.IsNullOrEmpty(value.ToString()) || value == DBNull.Value)
                    {
                        continue;
                    }

                    if (CheckValue(value.ToString()))
                    {
                        irow = table.Rows[index];
                        icolumn = table.Columns[i];
                        return;
                    }
                    if (WrongRegexValue)
                    {
                        return;
                    }
                }
            }
            irow = null;
            icolumn = null;
        }
        /// <summary>
        /// Uses every table of the Msi in its own order and searches only the checked columns.
        /// </summary>
        private void FindOnColumnInAllTable(ref MsiRow irow, ref MsiColumn icolumn)
        {
            var tables = msi.Tables.Select(x => x).ToList();
            FindOnColumn(tables, ref irow, ref icolumn);
        }

        /// <summary>
        /// The caller has already replaced the list with all tables in reverse order, so this just
        /// forwards it.
        /// </summary>
        private void FindOnColumnInAllTablePreviouse(List<MsiTable> tables, ref MsiRow irow, ref MsiColumn icolumn)
        {
            FindOnColumnPreviouse(tables, ref irow, ref icolumn);
        }
        /// <summary>
        /// Used when both "all" entries are checked. From no position it scans the tables from the
        /// first; otherwise it continues after the current cell and then scans each later table
        /// from its start. Ending without a match leaves row and column null, so the next Find
        /// begins again at the first table.
        /// </summary>
        private void FindInAllTablesInAllColums(ref MsiRow irow, ref MsiColumn icolumn)
        {
            if (irow == null && icolumn == null)
            {
                foreach (MsiTable table in msi.Tables)
                {
                    FindFromBegin(table, ref irow, ref icolumn);
                    if (irow != null && icolumn != null)
                    {
                        break;
                    }
                }
            }
            else if (irow != null)
            {
                string tableName = irow.Table.TableName;
                FindFromCurrent(msi.Tables[irow.Table.TableName], ref irow, ref icolumn);
                if (irow == null && icolumn == null)
                {
                    int index = msi.Tables.IndexOf(msi.Tables[tableName]);
                    // The current table is the last one, so nothing is left to search and the
                    // position is cleared.
                    if (index < 0 || index + 1 == msi.Tables.Count)
                    {
                        ResetSearchValues();
                        return;
                    }
                    for (int i = index + 1; i < msi.Tables.Count; i++)
                    {
                        FindFromBegin(msi.Tables[i], ref irow, ref icolumn);
                        if (irow != null)
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Backward form: a fresh search starts in the last table at its last cell, and a continued
        /// one moves on to earlier tables, clearing the position when the current table is the
        /// first.
        /// </summary>
        private void FindInAllTablesInAllColumsPreviouse(ref MsiRow irow, ref MsiColumn icolumn)
        {
            if (irow == null && icolumn == null)
            {
                foreach (var table in msi.Tables.Reverse())
                {
                    FindFromEnd(table, ref irow, ref icolumn);
                    if (irow != null && icolumn != null)
                    {
                        break;
                    }
                }
            }
            else if (irow != null && icolumn != null)
            {
                string tableName = irow.Table.TableName;
                FindFromCurrentPreviouse(msi.Tables[irow.Table.TableName], ref irow, ref icolumn);
                if (irow == null && icolumn == null)
                {
                    int index = msi.Tables.IndexOf(msi.Tables[tableName]);
                    if (index < 0 || index - 1 < 0)
                    {
                        ResetSearchValues();
                        return;
                    }
                    for (int i = index - 1; i >= 0; i--)
                    {
                        FindFromEnd(msi.Tables[i], ref irow, ref icolumn);
                        if (irow != null)
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Both predicates read the Msi's undo history directly, so the commands follow every edit
        /// made anywhere in the editor.
        /// </summary>
        private bool CanUndo()
        {
            return msi.UndoRedoHistory.CanUndo;
        }
        private bool CanRedo()
        {
            return msi.UndoRedoHistory.CanRedo;
        }
        /// <summary>
        /// Shows the wait cursor while the history undoes the last operation and restores the
        /// default cursor afterwards.
        /// </summary>
        private object Undo()
        {
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            msi.UndoRedoHistory.Undo(false);
            System.Windows.Input.Mouse.OverrideCursor = null;
            return null;
        }
        /// <summary>
        /// Same call pattern as Undo, without the wait cursor.
        /// </summary>
        private object Redo()
        {
            msi.UndoRedoHistory.Redo(false);
            return null;
        }

        /// <summary>
        /// Decides whether text may be written into the current row and column: never for a system
        /// table, numbers must parse for Int16 and int columns, key columns may not take
        /// "&lt;null&gt;" or produce an existing key, and required columns may not be empty or
        /// "&lt;null&gt;".
        /// </summary>
        private bool IsValid(string text)
        {
            if (row.Table.IsSystem)
            {
                return false;
            }
            // An empty text passes the numeric checks; only "<null>" or text that fails to parse
            // is rejected. For example "12" passes an Int16 column while "70000" fails, being
            // above the Int16 range.
            if (column.DataType == typeof(Int16))
            {
                if (text != "<null>" && !string.IsNullOrEmpty(text))
                {
                    Int16 value;
                    if (!Int16.TryParse(text, out value))
                    {
                        return false;
                    }
                }
                else if (text == "<null>")
                {
                    return false;
                }
            }
            if (column.DataType == typeof(int))
            {
                if (text != "<null>" && !string.IsNullOrEmpty(text))
                {
                    int value;
                    if (!int.TryParse(text, out value))
                    {
                        return false;
                    }
                }
                else if (text == "<null>")
                {
                    return false;
                }
            }
            if (column.IsKeyColumn)
            {
                if (text == "<null>")
                {
                    return false;
                }
                // The candidate key joins the row's first row.Keys.Length cells with ".", after
                // swapping in the new text at the column's position. Cells "C1" and "F1" with "F2"
                // replacing the second give "C1.F2", which is then looked up among the table's
                // existing keys.
                var key = string.Empty;
                var objs = new string[row.Keys.Length];
                for (int i = 0; i < row.Keys.Length; i++)
                {
                    objs[i] = row[i].ToString();
                }
                objs[column.IndexOf] = text;
                key = string.Join(".", objs);
                if (row.Table.Rows.DictionaryOfRows.ContainsKey(key))
                {
                    // Remembered so ReplaceAll can report duplicates once its whole scan is over.
                    isDublicateKeyError = true;
                    return false;
                }
            }
            if (column.ColumnInfo.IsRequired)
            {
                if (text == "<null>" || string.IsNullOrEmpty(text))
                {
                    return false;
                }
            }
            return true;
        }
        public bool CanFind
        {
            get
            {
                if (!string.IsNullOrEmpty(Query))
                {
                    return true;
                }
                return false;
            }
        }
        public bool CanPreviouse
        {
            get
            {
                // True while a current match exists.
                return row != null;
            }
        }

        /// <summary>
        /// Finds the next match after the current one, selects it in the editor and returns true.
        /// Both "all" entries checked searches every cell; only all columns searches every cell of
        /// the checked tables; neither searches the checked columns of the checked tables; only all
        /// tables searches the checked columns of every table.
        /// </summary>
        public bool Find()
        {
            if (string.IsNullOrEmpty(Query))
            {
                return false;
            }

            // Matches are shown in the tables view, so the main window is switched to it first.
            if (GeneralConfig.MainWindowViewModel != null
                && GeneralConfig.MainWindowViewModel.SelectedTabType != EditorTabType.TablesTab)
            {
                GeneralConfig.MainWindowViewModel.SelectedTabType = EditorTabType.TablesTab;
            }

            string columnsText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("AllColumnsText");
            string tablesText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("AllTablesText");
            var listOfEnabledColumns = Columns.Where(x => x.Cheked).ToList();
            var listOfEnabledTables = Tables.Where(x => x.Cheked).ToList();
            // The all-tables entry names no real table, but this list is passed on only by the two
            // branches that run with that entry unchecked, where it holds just the checked tables.
            var tables = listOfEnabledTables.Select(msiTable => msi.Tables[msiTable.TableName]).ToList();
            SelectedTable = SelectedTable ?? tablesText;
            SelectedColumn = SelectedColumn ?? tablesText;
            if (listOfEnabledColumns.Find(x => x.Name.Equals(columnsText)) != null
                && listOfEnabledTables.Find(x => x.TableName.Equals(tablesText)) != null)
            {
                FindInAllTablesInAllColums(ref row, ref column);
            }
            else if (listOfEnabledColumns.Find(x => x.Name.Equals(columnsText)) != null
                && listOfEnabledTables.Find(x => x.TableName.Equals(tablesText)) == null)
            {
                FindRowAndColumn(tables, ref row, ref column);
            }
            else if (listOfEnabledColumns.Find(x => x.Name.Equals(columnsText)) == null
                && listOfEnabledTables.Find(x => x.TableName.Equals(tablesText)) == null)
            {
                FindOnColumn(tables, ref row, ref column);
            }
            else if (listOfEnabledColumns.Find(x => x.Name.Equals(columnsText)) == null
                && listOfEnabledTables.Find(x => x.TableName.Equals(tablesText)) != null)
            {
                FindOnColumnInAllTable(ref row, ref column);
            }

            // A pattern that cannot be parsed leaves the last match in place; it is reported below.
            if (row != null && !WrongRegexValue)
            {
                // Selects the match in the editor; the stored position is also where the next
                // search resumes.
                msi.SelectMsiTable(row.Table, row, column);
                ErrorText = string.Empty;
                // Replacing becomes possible only after a successful find and with replacement
                // text present.
                canReplace = !string.IsNullOrEmpty(QueryToReplace) ? true : false;
                return true;
            }
            // No match or a bad pattern: replacing is disabled, and the form is opened if hidden
            // so the message can be seen.
            canReplace = false;
            if (WrongRegexValue)
            {
                WrongRegexValue = false;
                ErrorText = string.Format(TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("PatternCannotBeParsed"), Query);
                if (FormVisibility == Visibility.Collapsed)
                {
                    FormVisibility = Visibility.Visible;
                    IsWindowShowing = true;
                    OnPropertyChanged("FormVisibility");
                }
                return false;
            }
            // The message text is formatted with Query so the user sees what was searched for.
            ErrorText = string.Format(TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("NoMatchesText"), Query);
            if (FormVisibility == Visibility.Collapsed)
            {
                FormVisibility = Visibility.Visible;
                IsWindowShowing = true;
                OnPropertyChanged("FormVisibility");
            }
            return false;
        }
        /// <summary>
        /// Backward counterpart of Find with the same four paths; it returns nothing and leaves
        /// canReplace as it was.
        /// </summary>
        public void FindPreviouse()
        {
            if (string.IsNullOrEmpty(Query))
            {
                return;
            }
            string columnsText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("AllColumnsText");
            string tablesText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("AllTablesText");
            var listOfEnabledColumns = Columns.Where(x => x.Cheked).ToList();
            var listOfEnabledTables = Tables.Where(x => x.Cheked).ToList();
            var tables = listOfEnabledTables.Select(msiTable => msi.Tables[msiTable.TableName]).ToList();
            SelectedTable = SelectedTable ?? tablesText;
            SelectedColumn = SelectedColumn ?? tablesText;
            // tables[0] is null when "all tables" is checked, because that entry matches no real
            // table. In that case every table is searched. With no table checked nothing is searched.
            tables = tables.Count == 0 || tables[0] != null ? tables : msi.Tables.Select(x => x).ToList();
            // Reversed so the helpers' step to the "next" table in the list goes towards the first
            // table of the Msi.
            tables.Reverse();
            if (listOfEnabledColumns.Find(x => x.Name.Equals(columnsText)) != null
                && listOfEnabledTables.Find(x => x.TableName.Equals(tablesText)) != null)
            {
                FindInAllTablesInAllColumsPreviouse(ref row, ref column);
            }
            else if (listOfEnabledColumns.Find(x => x.Name.Equals(columnsText)) != null
                && listOfEnabledTables.Find(x => x.TableName.Equals(tablesText)) == null)
            {
                FindRowAndColumnPreviouse(tables, ref row, ref column);
            }
            else if (listOfEnabledColumns.Find(x => x.Name.Equals(columnsText)) == null
                && listOfEnabledTables.Find(x => x.TableName.Equals(tablesText)) == null)
            {
                FindOnColumnPreviouse(tables, ref row, ref column);
            }
            else if (listOfEnabledColumns.Find(x => x.Name.Equals(columnsText)) == null
                && listOfEnabledTables.Find(x => x.TableName.Equals(tablesText)) != null)
            {
                FindOnColumnInAllTablePreviouse(tables, ref row, ref column);
            }
            if (row != null && !WrongRegexValue)
            {
                msi.SelectMsiTable(row.Table, row, column);
                ErrorText = string.Empty;
                return;
            }

            // A pattern that cannot be parsed is reported instead of "no matches", and the flag
            // is cleared for the next search.
            ErrorText = string.Format(TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource(WrongRegexValue ? "PatternCannotBeParsed" : "NoMatchesText"), Query);
            WrongRegexValue = false;
            if (FormVisibility == Visibility.Collapsed)
            {
                FormVisibility = Visibility.Visible;
                IsWindowShowing = true;
                OnPropertyChanged("FormVisibility");
            }
        }


        /// <summary>
        /// Makes the next Find or FindPreviouse start over from the beginning or the end.
        /// </summary>
        public void ResetSearchValues()
        {
            row = null;
            column = null;
        }

        #region Replace

        /// <summary>
        /// Replaces the match in the current cell and moves on to the next match. Nothing happens
        /// without a current cell, for binary columns, or when Query equals QueryToReplace.
        /// </summary>
        private void Replace()
        {
            if (string.IsNullOrEmpty(Query) || Query.Equals(QueryToReplace))
            {
                return;
            }

            if (row == null || column == null)
            {
                return;
            }
            if (column.DataType == typeof(MsiBinary))
            {
                return;
            }

            if (GeneralConfig.MainWindowViewModel != null
                && GeneralConfig.MainWindowViewModel.SelectedTabType != EditorTabType.TablesTab)
            {
                GeneralConfig.MainWindowViewModel.SelectedTabType = EditorTabType.TablesTab;
            }

            // The new value is the cell text with Query replaced as PrepareStringReplace defines;
            // a cell already equal to the replacement, a value IsValid rejects or a deleted row
            // gets the error message instead.
            object value = row[column.IndexOf];
            string replaceValue = PrepareStringReplace(value.ToString(), Query, QueryToReplace);
            if (!value.ToString().Equals(QueryToReplace) && IsValid(replaceValue) && row.RowState != MsiRowState.Deleted)
            {
                var operation = new EditCellOperation(row, column, value, replaceValue);

                // The edit is registered with the undo history and then applied to the cell.
                msi.UndoRedoHistory.Do(operation);
                operation.Do();
                // Find resumes after the edited cell, so the next match becomes current; when none
                // is left the info notification says everything has been changed.
                Find();
                if (row == null)
                {
                    ErrorText = string.Format(string.Empty);
                    msi.Tables[msi.SelectedTable].UpdateLayout();
                    NotificationSupervisor.ShowCommonNotification(
                        TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("TitleInfo"),
                        TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("FindWindowAllChanged"),
                        IconType.Notification,
                        false);
                    return;
                }
                row.Table.UpdateLayout();
                return;
            }
            ErrorText = string.Format(TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("FindWindowValueCannotBeReplaced"), Query, QueryToReplace);
        }

        /// <summary>
        /// Replaces every match in the checked tables and columns and records the edits as one
        /// operation. The position is cleared so each table is scanned from its first cell, and a
        /// checked all-tables entry, whose lookup gives null as the first table, widens the scan to
        /// every table.
        /// </summary>
        private void ReplaceAll()
        {
            if (string.IsNullOrEmpty(Query) || Query.Equals(QueryToReplace))
            {
                return;
            }

            if (GeneralConfig.MainWindowViewModel != null
                && GeneralConfig.MainWindowViewModel.SelectedTabType != EditorTabType.TablesTab)
            {
                GeneralConfig.MainWindowViewModel.SelectedTabType = EditorTabType.TablesTab;
            }

            ErrorText = string.Empty;
            row = null;
            column = null;
            var listOfEditedRows = new List<EditCellOperation>();
            Mouse.OverrideCursor = Cursors.Wait;
            var listOfEnabledTable = Tables.Where(x => x.Cheked).ToList();
            var listOfEnabledColumns = Columns.Where(x => x.Cheked).ToList();
            var tables = listOfEnabledTable.Select(item => msi.Tables[item.TableName]).ToList();
            if (tables[0] == null && tables.Count > 0)
            {
                tables = msi.Tables.Select(x => x).ToList();
            }
            string tableName = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("AllColumnsText");

            foreach (MsiTable table in tables)
            {
                // The first checked column is the all-columns entry exactly when that entry is
                // checked, since it sits at index 0.
                if (listOfEnabledColumns[0].Name.Equals(tableName))
                {
                    FindFromBegin(table, ref row, ref column);
                }
                else
                {
                    var tablename = new List<MsiTable>();
                    tablename.Add(table);
                    FindOnColumn(tablename, ref row, ref column);
                }

                // The table's first match is replaced here once IsValid and ValidateValueToReplace
                // accept it; the loop below handles the rest.
                if (row != null && column != null && !(column.DataType == typeof(MsiBinary)))
                {
                    object columnValue = row[column.IndexOf];
                    var replaceValue = PrepareStringReplace(columnValue.ToString(), Query, QueryToReplace);
                    if (IsValid(replaceValue) && row.RowState != MsiRowState.Deleted && !row.Table.IsSystem)
                    {
                        var validate = ValidateValueToReplace(replaceValue, column, row);
                        if (validate)
                        {
                            var operation = new EditCellOperation(row, column, columnValue, replaceValue);
                            listOfEditedRows.Add(operation);
                            operation.Do();
                        }
                    }

                    // Each step looks for the next match within this table only: FindOnColumn gets
                    // a one-table list and FindFromCurrent stays in the current table, so row ends
                    // null once the table is exhausted, which ends the loop and lets the next
                    // table start fresh.
                    while (row != null && column != null)
                    {
                        if (!listOfEnabledColumns[0].Name.Equals(tableName))
                        {
                            FindOnColumn(new List<MsiTable> { table }, ref row, ref column);
                        }
                        else
                        {
                            FindFromCurrent(msi.Tables[row.Table.TableName], ref row, ref column);
                        }

                        if (row != null && column != null && IsValid(PrepareStringReplace(row[column.IndexOf].ToString(), Query, QueryToReplace)) && row.RowState != MsiRowState.Deleted && !(column.DataType == typeof(MsiBinary)))
                        {
                            // An empty replacement is skipped for key columns and otherwise
                            // becomes DBNull.Value, whose text is empty, so the matched text is
                            // removed from the cell.
                            object str = QueryToReplace;
                            if (str == null || str != null && str.ToString().Equals(string.Empty))
                            {
                                if (column.IsKeyColumn)
                                {
                                    continue;
                                }
                                str = DBNull.Value;
                            }
                            if (!row.Table.IsSystem)
                            {
                                columnValue = row[column.IndexOf];
                                string tst = PrepareStringReplace(columnValue.ToString(), Query, QueryToReplace);
                                var validate = ValidateValueToReplace(tst, column, row);
                                if (validate)
                                {
                                    var operation = new EditCellOperation(row, column, columnValue, PrepareStringReplace(columnValue.ToString(), Query, str.ToString()));
                                    listOfEditedRows.Add(operation);
                                    // Lookup storage is not updated per edit; UpdateLookups on the
                                    // summary operation runs once after the scan.
                                    operation.NeedToUpdateLookupStorage = false;
                                    operation.Do();
                                }
                            }
                        }
                    }
                }
            }
            // The collected edits, already applied, are registered with the history as a single
            // ReplaceAllOperation.
            if (listOfEditedRows.Count > 0)
            {
                var operationSummury = new ReplaceAllOperation(listOfEditedRows, msi);
                operationSummury.View();
                msi.UndoRedoHistory.Do(operationSummury);
                listOfEditedRows.Last().Undo();
                listOfEditedRows.Last().Do();
                operationSummury.UpdateLookups();
            }
            Mouse.OverrideCursor = null;
            // A pattern that cannot be parsed ends the scan; the flag is not left for the next search.
            WrongRegexValue = false;
            // A duplicate key only skips that cell during the scan, so the message appears after
            // the other edits are in place.
            if (isDublicateKeyError)
                ErrorText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ReplaceDublicateRows");
        }
        /// <summary>
        /// Checks that value fits the column's type and size and, for a key column, that the row's
        /// keys with value swapped in do not form a key already present in the table. Keys C1 and
        /// F1 with F2 in the second key column give "C1.F2".
        /// </summary>
        public bool ValidateValueToReplace(string value, MsiColumn column, MsiRow row)
        {
            string errorMessage;
            bool validatedResult = ValidationHelper.CheckColumnTypes(value, column.DataType, out errorMessage,
                                                                     column.ColumnInfo.Size);
            if (!validatedResult)
            {
                return false;
            }
            if (row.Table == null || row.Table.Rows == null || !column.IsKeyColumn)
            {
                return validatedResult;
            }

            var objs = new object[row.Keys.Length];
            Array.Copy(row.Keys, objs, row.Keys.Length);
            objs[column.IndexOf] = value;
            string key = string.Join(".", objs);
            return !row.Table.Rows.DictionaryOfRows.ContainsKey(key);
        }
        /// <summary>
        /// Builds the new cell text. A cell equal to oldValue becomes newValue whole; with UseRegex
        /// every regex match is replaced; with MatchCase on every exact occurrence is replaced.
        /// </summary>
        private string PrepareStringReplace(string sourceString, string oldValue, string newValue)
        {
            if (oldValue == sourceString)
                return newValue;

            // A match found by a regular expression replaces what the expression matches.
            if (UseRegex != null && UseRegex.Value)
                return Regex.Replace(sourceString, oldValue, newValue);

            // Without MatchCase the first occurrence is found ignoring case and that exact
            // spelling is replaced wherever it occurs; String.Replace is case-sensitive, so other
            // spellings stay. For source "FooBARbar" and oldValue "bar", the first hit is "BAR" at
            // index 3, so only "BAR" is replaced and "bar" is kept.
            if (MatchCase == null || (MatchCase.HasValue && !MatchCase.Value))
            {
                // The cell reached this point only because CheckValue matched it without a
                // regular expression, so oldValue occurs in it regardless of case.
                int startIndex = sourceString.ToLower().IndexOf(oldValue.ToLower());
                string resultValue = sourceString.Substring(startIndex, oldValue.Length);
                return sourceString.Replace(resultValue, newValue);
            }
            return sourceString.Replace(oldValue, newValue);
        }
        #endregion
        #endregion

        /// <summary>
        /// Points the panel at another Msi: the lists are rebuilt and the position cleared. Columns
        /// keeps its instance and raises collection changes itself, so only Tables needs a property
        /// notification.
        /// </summary>
        internal void Update(Msi msi)
        {
            this.msi = msi;
            Intialize();
            OnPropertyChanged("Tables");
        }

        /// <summary>
        /// Set by a successful Find and recomputed by UpdateReplaceState, which CanReplace calls
        /// before reading it.
        /// </summary>
        bool canReplace;

        internal void UpdateReplaceState()
        {
            canReplace = !String.IsNullOrEmpty(QueryToReplace) ? true : false;
        }

        /// <summary>
        /// Enabled when replacement text exists, searching is possible and the Msi is not
        /// read-only.
        /// </summary>
        protected bool CanReplace()
        {
            UpdateReplaceState();
            return canReplace && CanFindIt() && !msi.IsReadOnlyMode;
        }

        /// <summary>
        /// Searching needs at least one checked table and one checked column, a loaded Msi and
        /// IsAnyViewModelPresent, which Intialize sets.
        /// </summary>
        protected bool CanFindIt()
        {
            bool hasCheckedTables = Tables.Any(x => x.Cheked);
            bool hasCheckedColumns = Columns.Any(x => x.Cheked);
            return hasCheckedTables && hasCheckedColumns && msi != null &&
                   IsAnyViewModelPresent;
        }
    }
}
