/*
 * xUnit tests for the package editor's undo/redo history, each working on a fresh copy of a test
 * package opened through TestPackage. Edits reach the history in two ways: cell views and some
 * operations add themselves when changed or run, while others go through Record, which hands them
 * to the history and then applies them. Each test checks the package state, row states and history
 * flags such as IsZeroState and CanRedo after moving back and forth. Later tests also cover
 * saving, serializing a history to a file and reading it against the reopened package, pasting
 * tables and grouping edits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Tordadex.MsiEditor.UndoRedo;
using Tordadex.MsiEditor.Validation;
using Xunit;

namespace Tordadex.MsiEditor.Tests
{
    public class UndoRedoTests
    {
        /// <summary>
        /// Runs one of each kind of operation, undoes all of them, then redoes all of them,
        /// checking that every change disappears and comes back.
        /// </summary>
        [Fact]
        public void EachOperationChangesThePackageAndUndoRedoBringItBack()
        {
            Msi msi = TestPackage.Open(TestPackage.Copy());
            UndoRedoHistory history = msi.UndoRedoHistory;
            MsiTable property = msi.Tables["Property"];
            MsiRow sample = property.Rows.GetByKeys("SAMPLEPROPERTY");
            int rows = property.Rows.Count;

            // Setting a cell through the view records itself, so this edit counts in the history
            // without going through Record.
            property.DefaultView.GetRowView(new[] { "SAMPLEPROPERTY" })["Value"].Value = "Edited";
            MsiRow added = property.NewRow();
            added["Property"] = "ADDED";
            added["Value"] = "1";
            Record(msi, new AddRowOperation(added));
            Record(msi, new DeleteRowOperation(new[] { property.Rows.GetByKeys("ProductName") }));
            MsiRow component = msi.Tables["Component"].Rows[0];
            // Both cell edits go in as one entry, so one Undo reverses Attributes and Condition
            // together.
            Record(msi, new GroupOperation(
                new List<BaseUndoRedo>
                {
                    new EditCellOperation(component, component.Table.Columns["Attributes"], component["Attributes"], (short)4),
                    new EditCellOperation(component, component.Table.Columns["Condition"], component["Condition"], "VersionNT")
                },
                msi,
                "Two cells",
                "Component",
                null));
            Record(msi, new AddPredefinedTableOperation("IniFile", msi));
            msi.SummaryInformation.Title = "Edited title";
            // The hashtable holds the title to go back to: after undoing everything the title
            // reads "Installation Database", and redo brings back "Edited title".
            new EditSummaryInfoOperation(msi, new Hashtable { { "Title", "Installation Database" } }).Do();

            // The four Record calls make four entries; the cell edit and the summary info change
            // supply the other two.
            Assert.Equal(6, history.Count);
            Assert.Equal("Edited", sample["Value"]);
            Assert.Equal(rows + 1, property.Rows.Count);
            // Deleting a row only marks it Deleted, so it can still be found by key.
            Assert.Equal(MsiRowState.Deleted, property.Rows.GetByKeys("ProductName").RowState);
            Assert.Equal((short)4, component["Attributes"]);
            Assert.NotNull(msi.Tables["IniFile"]);

            while (history.CanUndo)
            {
                history.Undo();
            }

            Assert.Equal("Installation Database", msi.SummaryInformation.Title);
            Assert.Null(msi.Tables["IniFile"]);
            Assert.Equal(DBNull.Value, component["Condition"]);
            Assert.Equal(MsiRowState.NotChanged, property.Rows.GetByKeys("ProductName").RowState);
            Assert.Null(property.Rows.GetByKeys("ADDED"));
            Assert.Equal("Sample value", sample["Value"]);
            Assert.Equal(MsiRowState.NotChanged, sample.RowState);
            // Undoing every entry returns the package to its opened state, so it no longer counts
            // as changed.
            Assert.False(msi.IsChanged);

            while (history.CanRedo)
            {
                history.Redo();
            }

            Assert.Equal("Edited", sample["Value"]);
            // Redo puts back the same row object instead of building a new row.
            Assert.Same(added, property.Rows.GetByKeys("ADDED"));
            Assert.Equal(MsiRowState.Deleted, property.Rows.GetByKeys("ProductName").RowState);
            Assert.Equal("VersionNT", component["Condition"]);
            Assert.NotNull(msi.Tables["IniFile"]);
            Assert.Equal("Edited title", msi.SummaryInformation.Title);
        }

        /// <summary>
        /// Moves directly to chosen points in the history and checks which operations the
        /// OperationChanged event reports.
        /// </summary>
        [Fact]
        public void JumpsInTheHistory()
        {
            Msi msi = TestPackage.Open(TestPackage.Copy());
            MsiCellView cell = msi.Tables["Property"].DefaultView.GetRowView(new[] { "SAMPLEPROPERTY" })["Value"];
            var changes = new List<BaseUndoRedo>();
            // The event receives the operation now in effect, or null once the whole history is
            // undone.
            msi.UndoRedoHistory.OperationChanged += operation => changes.Add(operation);
            cell.Value = "one";
            cell.Value = "two";
            cell.Value = "three";
            List<BaseUndoRedo> operations = msi.UndoRedoHistory.Operations.ToList();

            // ReloadTill leaves the history just after the given operation: operations[0] gives
            // "one" and operations[2] gives "three".
            msi.UndoRedoHistory.ReloadTill(operations[0]);
            Assert.Equal("one", cell.Value);
            msi.UndoRedoHistory.ReloadTill(operations[2]);
            Assert.Equal("three", cell.Value);
            msi.UndoRedoHistory.UndoHistory();
            Assert.Equal("Sample value", cell.Value);
            // One event fires for each jump, giving operations[0], operations[2], then null for
            // UndoHistory.
            Assert.Equal(new BaseUndoRedo[] { operations[0], operations[2], null }, changes);
            Assert.Same(operations[0], msi.UndoRedoHistory.GetPreviousOperation(operations[1]));

            // An edit made after undoing drops the undone operations, so only the new one stays
            // and nothing can be redone.
            cell.Value = "new branch";
            Assert.Equal(1, msi.UndoRedoHistory.Count);
            Assert.False(msi.UndoRedoHistory.CanRedo);
        }

        /// <summary>
        /// Checks that saving sets the history's zero point and that undoing past it counts as a
        /// change that can be saved.
        /// </summary>
        [Fact]
        public void TheSavedPointIsTheZeroStateAndUndoingPastItIsSavedToo()
        {
            string path = TestPackage.Copy();
            Msi msi = TestPackage.Open(path);
            MsiCellView cell = msi.Tables["Property"].DefaultView.GetRowView(new[] { "SAMPLEPROPERTY" })["Value"];
            cell.Value = "First value";
            cell.Value = "Saved value";
            MsiRow deleted = msi.Tables["Property"].Rows.GetByKeys("ProductName");
            Record(msi, new DeleteRowOperation(new[] { deleted }));
            Assert.False(msi.UndoRedoHistory.IsZeroState);

            msi.Save(null);
            // After the save, ReloadZeroIndex makes the current position the zero state.
            msi.UndoRedoHistory.ReloadZeroIndex();
            Assert.True(msi.UndoRedoHistory.IsZeroState);

            msi.UndoRedoHistory.Undo();
            // The deleted row is gone from the saved file, so undoing its deletion makes it a New
            // row.
            Assert.Equal(MsiRowState.New, deleted.RowState);
            msi.UndoRedoHistory.Undo();
            // These two undos reverse "Saved value" and then "First value", bringing the cell back
            // to "Sample value".
            msi.UndoRedoHistory.Undo();
            Assert.False(msi.UndoRedoHistory.IsZeroState);
            Assert.Equal(MsiRowState.Modified, cell.RowView.RowState);
            Assert.True(msi.IsChanged);
            // Saving here writes the undone state, so the file on disk gets its original value and
            // the ProductName row back.
            msi.Save(null);
            Msi saved = TestPackage.Open(path);
            Assert.Equal("Sample value", saved.Tables["Property"].Rows.GetByKeys("SAMPLEPROPERTY")["Value"]);
            Assert.NotNull(saved.Tables["Property"].Rows.GetByKeys("ProductName"));
        }

        /// <summary>
        /// Writes a history to a file, reopens the package, reads the history back and checks that
        /// the rows it touched are marked without being changed.
        /// </summary>
        [Fact]
        public void AHistoryIsReadBackAndMarksTheRowsOfTheReopenedPackage()
        {
            string path = TestPackage.Copy();
            Msi msi = TestPackage.Open(path);
            // Gives the history the package code, so its identifier matches the reopened package's
            // identifier.
            msi.UndoRedoHistory.PackageCode = msi.PackageCode;
            msi.Tables["Property"].DefaultView.GetRowView(new[] { "SAMPLEPROPERTY" })["Value"].Value = "From history";
            MsiRow added = msi.Tables["Property"].NewRow();
            added["Property"] = "HISTORYPROPERTY";
            added["Value"] = "added";
            Record(msi, new AddRowOperation(added));
            Record(msi, new DeleteRowOperation(new[] { msi.Tables["Property"].Rows.GetByKeys("ProductName") }));
            // Starts with no rows and adds one, so the paste brings in only PASTEDPROPERTY.
            var pasted = new MsiTableInfo(msi.Tables["Property"], Enumerable.Empty<MsiRow>());
            pasted.Rows.Add(new[] { "PASTEDPROPERTY", "pasted" });
            var xml = new StringWriter();
            new XmlSerializer(typeof(MsiTableInfo)).Serialize(xml, pasted);
            new PasteTableOperation(pasted, msi, xml.ToString()).Do();
            msi.Save(null);
            // The file name is the history's identifier plus the package's history extension.
            string historyFile = Path.Combine(TestPackage.NewFolder(), msi.UndoRedoHistory.GetUnicIdentifier() + msi.OperationHistoryExtension);
            msi.UndoRedoHistory.Serialize(historyFile);
            msi.Close();

            Msi reopened = TestPackage.Open(path);
            UndoRedoHistory history = reopened.UndoRedoHistory.DeSerialize(historyFile);
            reopened.UndoRedoHistory = history;
            // Marks the cells the history touched while the saved values stay as they are, so the
            // package is not changed and the history is at its zero state.
            history.ReloadHistoryAsMarked(reopened.Tables);
            reopened.ClearModifiedTables();

            Assert.Equal(reopened.GetUnicIdentifier(), history.GetUnicIdentifier());
            // Four entries: the cell edit, the add, the delete and the paste.
            Assert.Equal(4, history.Count);
            Assert.True(history.IsZeroState);
            Assert.False(reopened.IsChanged);
            MsiRowView sample = reopened.Tables["Property"].DefaultView.GetRowView(new[] { "SAMPLEPROPERTY" });
            Assert.True(sample["Value"].CellState(StateFlags.Modified));
            Assert.False(sample["Property"].CellState(StateFlags.Modified));
            Assert.True(reopened.Tables["Property"].DefaultView.GetRowView(new[] { "HISTORYPROPERTY" })["Value"].CellState(StateFlags.Modified));

            Assert.True(reopened.Tables["Property"].DefaultView.GetRowView(new[] { "PASTEDPROPERTY" })["Value"].CellState(StateFlags.Modified));

            // Undo goes newest first: the paste, the delete, the add, then the cell edit.
            history.Undo();
            Assert.Equal(MsiRowState.Deleted, reopened.Tables["Property"].Rows.GetByKeys("PASTEDPROPERTY").RowState);
            history.Undo();
            Assert.Equal(MsiRowState.New, reopened.Tables["Property"].Rows.GetByKeys("ProductName").RowState);
            history.Undo();
            history.Undo();
            Assert.Equal("Sample value", sample.Row["Value"]);
            // The added row exists in the reopened file, so undoing its addition marks it Deleted.
            Assert.Equal(MsiRowState.Deleted, reopened.Tables["Property"].Rows.GetByKeys("HISTORYPROPERTY").RowState);
            // A history file that does not exist gives null.
            Assert.Null(reopened.UndoRedoHistory.DeSerialize(Path.Combine(TestPackage.NewFolder(), "missing.mopr")));
        }

        /// <summary>
        /// Pastes a table copied through XML into a package that lacks it, where a new table is
        /// created, and into one that has it, where rows are merged.
        /// </summary>
        [Fact]
        public void PastesATableIntoAPackageWithoutItAndIntoOneWithIt()
        {
            Msi source = TestPackage.Open(TestPackage.Copy());
            source.Tables["Registry"].Rows[0]["Value"] = "Pasted value";
            // The copy sent through XmlSerializer carries the edited Value.
            var info = new MsiTableInfo(source.Tables["Registry"]);
            var text = new StringWriter();
            new XmlSerializer(typeof(MsiTableInfo)).Serialize(text, info);
            MsiTableInfo copied;
            using (var reader = new StringReader(text.ToString()))
            {
                copied = (MsiTableInfo)new XmlSerializer(typeof(MsiTableInfo)).Deserialize(reader);
            }

            Msi without = TestPackage.Open(TestPackage.CopyWithoutRegistry());
            var paste = new PasteTableOperation(copied, without, text.ToString());
            paste.Do();
            // Initialize and View are called after Do, and the pasted data must still be there
            // afterwards.
            paste.Initialize();
            paste.View();
            Assert.Equal("Pasted value", without.Tables["Registry"].Rows.GetByKeys("SampleRegistry")["Value"]);
            Assert.Equal(MsiTableState.New, without.Tables["Registry"].TableState);
            Assert.Equal(1, without.UndoRedoHistory.Count);
            // Undoing a paste that created the table removes the whole table.
            without.UndoRedoHistory.Undo();
            Assert.Null(without.Tables["Registry"]);

            Msi with = TestPackage.Open(TestPackage.Copy());
            // Values are in column order, so "1" is Root and "2" is Value; the paste converts Root
            // to the short 1.
            copied.Rows.Add(new[] { "SecondRegistry", "1", "Software\\Second", null, "2", "MainComponent" });
            new PasteTableOperation(copied, with, text.ToString()).Do();
            MsiTable registry = with.Tables["Registry"];
            Assert.Equal("Pasted value", registry.Rows.GetByKeys("SampleRegistry")["Value"]);
            Assert.Equal((short)1, registry.Rows.GetByKeys("SecondRegistry")["Root"]);
            with.UndoRedoHistory.Undo();
            // Undo puts back the existing row's old value and removes the row the paste added.
            Assert.Equal("[INSTALLDIR]", registry.Rows.GetByKeys("SampleRegistry")["Value"]);
            Assert.Null(registry.Rows.GetByKeys("SecondRegistry"));
        }

        /// <summary>
        /// Checks that edits collected into a ReplaceAllOperation are reversed by a single Undo.
        /// </summary>
        [Fact]
        public void AReplaceAllIsUndoneAsAWhole()
        {
            Msi msi = TestPackage.Open(TestPackage.Copy());
            MsiTable property = msi.Tables["Property"];
            List<MsiRow> rows = property.Rows.Take(3).ToList();
            List<object> before = rows.Select(row => row["Value"]).ToList();
            var edits = new List<EditCellOperation>();
            foreach (MsiRow row in rows)
            {
                var edit = new EditCellOperation(row, property.Columns["Value"], row["Value"], "replaced");
                // Lookup updating is turned off on each edit here; the group updates lookups once
                // through UpdateLookups.
                edit.NeedToUpdateLookupStorage = false;
                edits.Add(edit);
                edit.Do();
            }

            var replaceAll = new ReplaceAllOperation(edits, msi);
            replaceAll.View();
            // The edits have already run, so the grouped operation is only added to the history
            // and is not run again.
            msi.UndoRedoHistory.Do(replaceAll);
            // Undoing and redoing the last edit directly, outside the history, must leave its
            // "replaced" value in place.
            edits.Last().Undo();
            edits.Last().Do();
            replaceAll.UpdateLookups();
            Assert.All(rows, row => Assert.Equal("replaced", row["Value"]));

            msi.UndoRedoHistory.Undo();

            Assert.Equal(before, rows.Select(row => row["Value"]));
            // After the single Undo all three rows are back to their old values and unchanged.
            Assert.All(rows, row => Assert.Equal(MsiRowState.NotChanged, row.RowState));
        }

        /// <summary>
        /// Adds the operation to the history first and then applies it, for operations that do not
        /// record themselves.
        /// </summary>
        private static void Record(Msi msi, BaseUndoRedo operation)
        {
            msi.UndoRedoHistory.Do(operation);
            operation.Do();
        }
    }
}
