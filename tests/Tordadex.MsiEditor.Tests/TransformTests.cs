/*
 * Checks that edits round-trip through transforms and package comparison. The Edit helper changes
 * one Property value, adds a Property row, deletes ProductName, and adds an IniFile table with one
 * row. The tests expect those changes to reappear as row and table states when the saved transform
 * is applied to the original, or when the edited package is compared with it. Applying an invalid
 * transform and saving an empty one must throw.
 */
using System.IO;
using Tordadex.MsiEditor.Exceptions;
using Tordadex.MsiEditor.Lookup.MsiStandartTables;
using Tordadex.MsiEditor.UndoRedo;
using Xunit;

namespace Tordadex.MsiEditor.Tests
{
    public class TransformTests
    {
        [Fact]
        public void EditsSavedAsATransformComeBackWhenItIsAppliedToTheOriginal()
        {
            string path = TestPackage.Copy();
            Msi edited = TestPackage.Open(path);
            Edit(edited);
            string mst = Path.Combine(TestPackage.NewFolder(), "changes.mst");
            edited.SaveTransform(mst);
            // The edited package is closed before the same file is reopened to apply the
            // transform.
            edited.Close();

            Msi msi = TestPackage.Open(path);
            var operation = new TransformOperation(msi, mst);
            TransformOperation handed = null;
            // With ApplyTransformInThread set, Do hands the operation to
            // ApplyTransformInTheadEvent and leaves the package unchanged; the second Do applies
            // the transform directly.
            msi.ApplyTransformInTheadEvent += op => handed = op;
            operation.ApplyTransformInThread = true;
            operation.Do();
            Assert.Same(operation, handed);
            Assert.False(msi.IsChanged);

            operation.ApplyTransformInThread = false;
            operation.Do();
            // The operation is recorded only after it has applied, so Undo can reverse it.
            msi.UndoRedoHistory.Do(operation);

            MsiTable property = msi.Tables["Property"];
            Assert.Equal("Transformed value", property.Rows.GetByKeys("SAMPLEPROPERTY")["Value"]);
            // Applied changes show as row states: modified, new and even deleted rows stay
            // reachable through GetByKeys.
            Assert.Equal(MsiRowState.Modified, property.Rows.GetByKeys("SAMPLEPROPERTY").RowState);
            Assert.Equal(MsiRowState.New, property.Rows.GetByKeys("TRANSFORMED").RowState);
            Assert.Equal(MsiRowState.Deleted, property.Rows.GetByKeys("ProductName").RowState);
            Assert.Equal(MsiTableState.New, msi.Tables["IniFile"].TableState);
            Assert.True(msi.ChangedByTransform);
            Assert.Same(operation, msi.CurrentTransformOpearion);
            // IsContainsTransformOperation gives the path of the recorded transform.
            Assert.Equal(mst, msi.UndoRedoHistory.IsContainsTransformOperation());

            msi.UndoRedoHistory.Undo();
            Assert.Equal("Sample value", property.Rows.GetByKeys("SAMPLEPROPERTY")["Value"]);
            Assert.Null(property.Rows.GetByKeys("TRANSFORMED"));
            // Undo removes the IniFile table the transform created and clears both change flags.
            Assert.Null(msi.Tables["IniFile"]);
            Assert.False(msi.ChangedByTransform);
            Assert.False(msi.IsChanged);
        }

        [Fact]
        public void ComparesTwoPackagesAndAPackageWithItself()
        {
            string original = TestPackage.Copy();
            string changed = TestPackage.Copy();
            Msi edited = TestPackage.Open(changed);
            Edit(edited);
            // Save with null writes back to the file the package was opened from, which the
            // comparison below depends on.
            edited.Save(null);
            edited.Close();

            Msi msi = TestPackage.Open(original);
            bool? finished = null;
            msi.ComparingFinished += ran => finished = ran;
            var other = new Msi(new UndoRedoHistory(), msi.LookupConfig);
            // LoadAll is given the original package along with the changed path, and Compare then
            // writes the differences into msi's own tables as row states.
            other.LoadAll(changed, msi);
            msi.Compare(other);

            // ComparingFinished reports true once the comparison has run.
            Assert.True(finished);
            Assert.False(msi.IsEmptyComparation);
            MsiTable property = msi.Tables["Property"];
            Assert.Equal("Transformed value", property.Rows.GetByKeys("SAMPLEPROPERTY")["Value"]);
            Assert.Equal(MsiRowState.New, property.Rows.GetByKeys("TRANSFORMED").RowState);
            Assert.Equal(MsiRowState.Deleted, property.Rows.GetByKeys("ProductName").RowState);
            Assert.NotNull(msi.Tables["IniFile"]);

            Msi same = TestPackage.Open(original);
            var copy = new Msi(new UndoRedoHistory(), same.LookupConfig);
            copy.LoadAll(original, same);
            same.Compare(copy);
            // Comparing a package with a copy of itself finds no differences and leaves it
            // unchanged.
            Assert.True(same.IsEmptyComparation);
            Assert.False(same.IsChanged);
        }

        [Fact]
        public void RefusesAFileThatIsNoTransformAndAnEmptyTransform()
        {
            Msi msi = TestPackage.Open(TestPackage.Copy());
            string text = Path.Combine(TestPackage.NewFolder(), "text.mst");
            File.WriteAllText(text, "no transform");

            Assert.Throws<MsiApplyTransformException>(() => new TransformOperation(msi, text).Do());
            // Saving a transform from an unedited package has nothing to write and throws
            // MsiException.
            Assert.Throws<MsiException>(() => msi.SaveTransform(Path.Combine(TestPackage.NewFolder(), "empty.mst")));
        }

        private static void Edit(Msi msi)
        {
            // The value change goes through the default view while the other edits go through
            // recorded operations, and the transform must carry all of them.
            msi.Tables["Property"].DefaultView.GetRowView(new[] { "SAMPLEPROPERTY" })["Value"].Value = "Transformed value";
            MsiRow row = msi.Tables["Property"].NewRow();
            row["Property"] = "TRANSFORMED";
            row["Value"] = "added";
            Record(msi, new AddRowOperation(row));
            Record(msi, new DeleteRowOperation(new[] { msi.Tables["Property"].Rows.GetByKeys("ProductName") }));
            MsiRow ini = msi.AddPredefinedTable(MsiStandardTables.IniFile).NewRow();
            ini["IniFile"] = "Settings";
            ini["FileName"] = "sample.ini";
            ini["Section"] = "Main";
            ini["Key"] = "Name";
            ini["Value"] = "Sample";
            // Action is a short column, so the value is boxed as a short.
            ini["Action"] = (short)0;
            ini["Component_"] = "MainComponent";
            Record(msi, new AddRowOperation(ini));
        }

        private static void Record(Msi msi, BaseUndoRedo operation)
        {
            // The operation is recorded before it runs here, unlike the import and transform
            // tests, which run first and record afterwards.
            msi.UndoRedoHistory.Do(operation);
            operation.Do();
        }
    }
}
