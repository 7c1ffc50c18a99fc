/*
 * Exercises editing and saving a copied sample package. The tests cover cell edits through row
 * views, added and deleted rows recorded as undoable operations, in-place saves and saves to a new
 * path, binary cells and summary fields. They also cover a table added from the standard schema,
 * view filtering and changes-first sorting, write failures, and the per-cell state a row view
 * keeps. Saves are checked by reopening the file through TestPackage, so the assertions read what
 * was written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tordadex.MsiEditor.Exceptions;
using Tordadex.MsiEditor.Lookup.MsiStandartTables;
using Tordadex.MsiEditor.UndoRedo;
using Tordadex.MsiEditor.Validation;
using Xunit;

namespace Tordadex.MsiEditor.Tests
{
    public class EditAndSaveTests
    {
        /// <summary>
        /// An edit, an addition, a deletion and a key rename are saved in place. A later edit is
        /// then saved to a copy, which becomes the package's file from then on.
        /// </summary>
        [Fact]
        public void SavesChangedAddedAndDeletedRowsInPlaceAndAsACopy()
        {
            string path = TestPackage.Copy();
            Msi msi = TestPackage.Open(path);
            MsiTable property = msi.Tables["Property"];

            // A cell set through the row view records its own history entry, so unlike AddRow and
            // Delete it needs no Do.
            property.DefaultView.GetRowView(new[] { "SAMPLEPROPERTY" })["Value"].Value = "Changed value";
            AddRow(msi, "Property", "NEWPROPERTY", "New value");
            Delete(msi, "Property", "ProductLanguage");
            // Renaming the key moves the row under its new key. The reopened package has no
            // SampleRegistry row, and RenamedRegistry keeps the old Key value.
            msi.Tables["Registry"].DefaultView.GetRowView(new[] { "SampleRegistry" })["Registry"].Value = "RenamedRegistry";
            Assert.True(msi.IsChanged);
            Assert.Equal(MsiTableState.Changed, property.TableState);

            // Save(null) writes to the opened file, resets the change flags and row states, and
            // drops deleted rows from memory.
            msi.Save(null);

            Assert.False(msi.IsChanged);
            Assert.Equal(MsiRowState.NotChanged, property.Rows.GetByKeys("SAMPLEPROPERTY").RowState);
            Assert.Null(property.Rows.GetByKeys("ProductLanguage"));
            Msi reopened = TestPackage.Open(path);
            Assert.Equal("Changed value", reopened.Tables["Property"].Rows.GetByKeys("SAMPLEPROPERTY")["Value"]);
            Assert.Equal("New value", reopened.Tables["Property"].Rows.GetByKeys("NEWPROPERTY")["Value"]);
            Assert.Null(reopened.Tables["Property"].Rows.GetByKeys("ProductLanguage"));
            Assert.Null(reopened.Tables["Registry"].Rows.GetByKeys("SampleRegistry"));
            Assert.Equal(@"Software\Sample Maker\Sample", reopened.Tables["Registry"].Rows.GetByKeys("RenamedRegistry")["Key"]);
            reopened.Close();

            string copy = Path.Combine(TestPackage.NewFolder(), "copy.msi");
            msi.Tables["Property"].DefaultView.GetRowView(new[] { "NEWPROPERTY" })["Value"].Value = "Only in the copy";
            // Saving to a path switches OriginalMsiFilePath and FileName to it, while the first
            // file keeps New value.
            msi.Save(copy);

            Assert.Equal(copy, msi.OriginalMsiFilePath);
            Assert.Equal("copy.msi", msi.FileName);
            Assert.Equal("Only in the copy", TestPackage.Open(copy).Tables["Property"].Rows.GetByKeys("NEWPROPERTY")["Value"]);
            Assert.Equal("New value", TestPackage.Open(path).Tables["Property"].Rows.GetByKeys("NEWPROPERTY")["Value"]);
        }

        [Fact]
        public void ImportsABinaryCellAndExportsItByteForByte()
        {
            string path = TestPackage.Copy();
            Msi msi = TestPackage.Open(path);
            string folder = TestPackage.NewFolder();
            string source = Path.Combine(folder, "logo.bin");
            var data = new byte[5000];
            // A fixed seed gives the same 5000 bytes on every run.
            new Random(7).NextBytes(data);
            File.WriteAllBytes(source, data);

            MsiRow row = msi.Tables["Binary"].NewRow();
            row["Name"] = "Logo";
            // The cell points at the file on disk. Exporting before the save already yields its
            // bytes, and after the save the reopened package holds them.
            row["Data"] = new MsiBinary { FilePath = source, Size = data.Length };
            Do(msi, new AddRowOperation(row));
            msi.SaveBinaryToFile("Binary", 0, "Data", Path.Combine(folder, "before-save.bin"));
            msi.Save(null);

            Msi reopened = TestPackage.Open(path);
            Assert.Equal(5000L, ((MsiBinary)reopened.Tables["Binary"].Rows[0]["Data"]).Size);
            reopened.SaveBinaryToFile("Binary", 0, "Data", Path.Combine(folder, "after-save.bin"));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(folder, "before-save.bin")));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(folder, "after-save.bin")));

            // A binary row deleted and saved, then brought back by undo, is saved with its data.
            Do(reopened, new DeleteRowOperation(new[] { reopened.Tables["Binary"].Rows[0] }));
            reopened.Save(null);
            reopened.UndoRedoHistory.Undo();
            reopened.Save(null);
            TestPackage.Open(path).SaveBinaryToFile("Binary", 0, "Data", Path.Combine(folder, "after-undo.bin"));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(folder, "after-undo.bin")));
        }

        [Fact]
        public void SavesASummaryField()
        {
            string path = TestPackage.Copy();
            Msi msi = TestPackage.Open(path);
            int raised = 0;
            msi.SummaryInformation.SummaryInfoChanged += (sender, e) => raised++;

            msi.SummaryInformation.Title = "New title";
            msi.SummaryInformation.Platform = "x64";

            Assert.Equal(2, raised);
            Assert.True(msi.IsSummaryChanged);
            msi.Save(null);
            Assert.False(msi.IsSummaryChanged);
            MsiSummaryInformation summary = TestPackage.Open(path).SummaryInformation;
            Assert.Equal("New title", summary.Title);
            Assert.Equal("x64", summary.Platform);
            Assert.Equal("1033", summary.Language);
            Assert.Equal("Sample Maker", summary.Author);
        }

        [Fact]
        public void AddsARegistryTableToAPackageThatHadNone()
        {
            // This copy has no Registry table, so the indexer returns null.
            string path = TestPackage.CopyWithoutRegistry();
            Msi msi = TestPackage.Open(path);
            Assert.Null(msi.Tables[MsiStandardTables.Registry]);

            // AddPredefinedTable builds the standard Registry columns and types, which the saved
            // file keeps. A second call returns the same table.
            MsiTable registry = msi.AddPredefinedTable(MsiStandardTables.Registry);
            MsiRow row = registry.NewRow();
            row["Registry"] = "NewRegistry";
            row["Root"] = (short)1;
            row["Key"] = @"Software\New";
            row["Value"] = "1";
            row["Component_"] = "MainComponent";
            Do(msi, new AddRowOperation(row));
            msi.Save(null);

            MsiTable saved = TestPackage.Open(path).Tables[MsiStandardTables.Registry];
            Assert.Equal(new[] { "Registry", "Root", "Key", "Name", "Value", "Component_" }, saved.Columns.Select(column => column.ColumnName));
            // Each definition is a type letter and a width, with upper case marking the nullable
            // Name and Value columns.
            Assert.Equal(new[] { "s72", "i2", "l255", "L255", "L0", "s72" }, saved.Columns.Select(column => column.ColumnInfo.Definition));
            Assert.Equal((short)1, saved.Rows.GetByKeys("NewRegistry")["Root"]);
            Assert.Same(msi.Tables["Registry"], msi.AddPredefinedTable(MsiStandardTables.Registry));
        }

        [Fact]
        public void FiltersAndPutsChangedRowsFirstOnTheDefaultView()
        {
            Msi msi = TestPackage.Open(TestPackage.Copy());
            MsiTable property = msi.Tables["Property"];
            MsiTableView view = property.DefaultView;
            int all = view.Count;

            // A text filter on Value keeps only SAMPLEPROPERTY. Filters saved as checked by the
            // user survive ResetFilters and RemoveFilters, and come back with ReloadFilters or
            // ApplyFiltersCheckedByUser.
            view.AddFilter(new FilterItem("Sample value", FilterItemType.TextItem) { IsSelected = true }, "Value");
            Assert.True(property.IsFiltered);
            Assert.Equal("SAMPLEPROPERTY", ((MsiRowView)view[0]).Row["Property"]);
            Assert.Equal(1, view.Count);
            view.SaveCurrentFiltersCheckedByUser();
            property.ResetFilters();
            Assert.Equal(all, view.Count);
            property.ReloadFilters();
            Assert.Equal(1, view.Count);
            view.RemoveFilters();
            Assert.False(property.IsFiltered);
            view.ApplyFiltersCheckedByUser();
            Assert.Equal(1, view.Count);
            view.RemoveFilters();

            // The column header menu lists each value of a column; selecting one filters by it.
            IList<FilterItem> values = view.GetFilterItems("Property");
            // Property names are unique, so there is one filter item per row, and later calls
            // return the same list object.
            Assert.Equal(all, values.Count);
            values.Single(item => item.Text == "Manufacturer").IsSelected = true;
            // Selecting an item takes effect once UpdateLayout runs.
            property.UpdateLayout();
            Assert.Equal("Manufacturer", ((MsiRowView)view[0]).Row["Property"]);
            Assert.Equal(1, view.Count);
            Assert.Same(values, view.GetFilterItems("Property"));
            view.RemoveFilters();

            // The last row is edited so ChangesFirstOperation has to move it to the top,
            // renumbering its IndexOf to 0.
            MsiRowView last = (MsiRowView)view[all - 1];
            last["Value"].Value = "Changed";
            new ChangesFirstOperation(property).Do();
            Assert.True(view.SortedByChanges);
            Assert.Same(last, view[0]);
            Assert.Equal(0, last.IndexOf);
        }

        [Fact]
        public void RefusesToSaveWhereTheFileCannotBeWritten()
        {
            string path = TestPackage.Copy();
            Msi msi = TestPackage.Open(path);
            msi.SummaryInformation.Title = "Changed";
            // The folder named missing does not exist, so the copy fails with
            // MsiOriginalFileIOException. The package stays usable, and its pending change still
            // saves in place.
            Assert.Throws<MsiOriginalFileIOException>(() => msi.Save(Path.Combine(TestPackage.NewFolder(), "missing", "copy.msi")));
            msi.Save(null);
            Assert.Equal("Changed", TestPackage.Open(path).SummaryInformation.Title);

            string readOnly = TestPackage.Copy();
            // A read-only file makes the in-place save fail with the same exception.
            File.SetAttributes(readOnly, FileAttributes.ReadOnly);
            Assert.Throws<MsiOriginalFileIOException>(() => TestPackage.Open(readOnly).Save(null));
        }

        [Fact]
        public void ACellKeepsItsOldValueAndItsMarks()
        {
            Msi msi = TestPackage.Open(TestPackage.Copy());
            MsiRowView rowView = msi.Tables["Registry"].DefaultView.GetRowView(new[] { "SampleRegistry" });
            MsiRow row = rowView.Row;

            // The text 3 is stored as the short that the Root column holds.
            rowView["Root"].Value = "3";
            rowView["Registry"].Value = "Renamed";

            Assert.Equal((short)3, row["Root"]);
            // OldValue keeps 2, the value before the edit, and only edited cells carry the
            // Modified flag.
            Assert.Equal((short)2, rowView["Root"].OldValue);
            Assert.True(rowView["Root"].CellState(StateFlags.Modified));
            Assert.False(rowView["Key"].CellState(StateFlags.Modified));
            Assert.Equal(MsiRowState.Modified, rowView.RowState);
            // After the key rename, OldKeyValue holds the previous key in an object array.
            Assert.Equal("SampleRegistry", ((object[])row.OldKeyValue)[0]);
            // An error flag takes precedence over Modified in the row state.
            row.ErrorAvaliable = true;
            Assert.Equal(MsiRowState.Error, rowView.RowState);
        }

        /// <summary>
        /// Adds the operation to the history before applying it.
        /// </summary>
        private static void Do(Msi msi, BaseUndoRedo operation)
        {
            msi.UndoRedoHistory.Do(operation);
            operation.Do();
        }

        /// <summary>
        /// Values are read by each column's IndexOf, so they must be given in column order.
        /// </summary>
        private static void AddRow(Msi msi, string tableName, params object[] values)
        {
            MsiRow row = msi.Tables[tableName].NewRow();
            foreach (MsiColumn column in msi.Tables[tableName].Columns)
            {
                row[column.ColumnName] = values[column.IndexOf];
            }

            Do(msi, new AddRowOperation(row));
        }

        private static void Delete(Msi msi, string tableName, string key)
        {
            // Looks the row up by key and deletes it as a one-row batch.
            Do(msi, new DeleteRowOperation(new[] { msi.Tables[tableName].Rows.GetByKeys(key) }));
        }
    }
}
