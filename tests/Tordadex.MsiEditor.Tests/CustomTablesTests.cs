/*
 * Checks the editor's derived views over a copy of the sample package. These cover the file view
 * merging File and IniFile rows for the directories selected in the tree, the registry view whose
 * edits write through to Registry rows and the history, and the public and private property
 * filters. They also cover the links between rows and soft validation driven by an XML
 * configuration. AddRow and Record register each operation in the undo history before applying it,
 * so the views see added rows as regular edits.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tordadex.MsiEditor.SoftValidation;
using Tordadex.MsiEditor.UndoRedo;
using Xunit;

namespace Tordadex.MsiEditor.Tests
{
    public class CustomTablesTests
    {
        /// <summary>
        /// A second component in ProgramFilesFolder and an IniFile entry in INSTALLDIR make the
        /// file view's rows depend on which directories are selected.
        /// </summary>
        [Fact]
        public void TheFileTableShowsTheFilesOfOneDirectoryOrOfSeveral()
        {
            Msi msi = TestPackage.OpenLoaded(TestPackage.Copy());
            // Values follow the Component table's column order: key, ComponentId, Directory_,
            // Attributes, Condition and KeyPath.
            AddRow(msi, "Component", "SecondComponent", "{0F2C7E6A-5C3B-4A6E-9E51-0B1C2D3E4F50}", "ProgramFilesFolder", (short)0, null, "SecondFile");
            AddRow(msi, "File", "SecondFile", "SecondComponent", "second.txt", 10, null, null, (short)512, 2);
            // The package has no IniFile table, so AddPredefinedTable creates it before a row can
            // be made.
            MsiRow ini = msi.AddPredefinedTable(Lookup.MsiStandartTables.MsiStandardTables.IniFile).NewRow();
            foreach (var value in new Dictionary<string, object> { { "IniFile", "Settings" }, { "FileName", "sample.ini" }, { "DirProperty", "INSTALLDIR" }, { "Section", "Main" }, { "Key", "Name" }, { "Value", "Sample" }, { "Action", (short)0 }, { "Component_", "MainComponent" } })
            {
                ini[value.Key] = value.Value;
            }

            Record(msi, new AddRowOperation(ini));
            MsiCustomFileTable files = msi.FileSystemCustomTable;

            // Selecting INSTALLDIR shows ReadmeFile through its component's directory and Settings
            // through its DirProperty. Each view row remembers its source table and keys.
            files.SelectedItemIDs = new HashSet<string> { "INSTALLDIR" };
            Assert.Equal(new[] { "ReadmeFile", "Settings" }, files.FilteredTable.Rows.Select(row => row["File"]));
            var readme = (MsiCustomFileRow)files.Rows[0];
            Assert.Equal("File", readme.OriginalTableName);
            Assert.Equal("ReadmeFile", readme.OriginalKeys.Keys.Single());
            Assert.Equal("IniFile", ((MsiCustomFileRow)files.Rows[1]).OriginalTableName);
            Assert.EndsWith("readme.txt", (string)readme["TargetPath"]);
            // The selection has just changed, so it does not count as the same items.
            Assert.False(files.IsSameItemsSelected);

            files.SelectedItemIDs = new HashSet<string> { "INSTALLDIR", "ProgramFilesFolder" };
            Assert.Equal(new[] { "ReadmeFile", "SecondFile", "Settings" }, files.Rows.Select(row => row["File"]));
            // The same two keys in another order count as the same selection, because only the set
            // matters.
            files.SelectedItemIDs = new HashSet<string> { "ProgramFilesFolder", "INSTALLDIR" };
            Assert.True(files.IsSameItemsSelected);
        }

        /// <summary>
        /// An edit on the registry view's row view makes one history entry and changes both the
        /// Registry row and the view row. Undo restores the old value in both.
        /// </summary>
        [Fact]
        public void ARegistryValueEditedThroughTheCustomTableChangesTheRegistryRow()
        {
            Msi msi = TestPackage.Open(TestPackage.Copy());
            MsiCustomRegistryTable values = msi.RegistryCustomTable;
            values.SelectedItemIDs = new HashSet<string> { "SampleRegistry" };

            values.DefaultView.GetRowView(new[] { "SampleRegistry" })["Value"].Value = "[ProgramFilesFolder]";
            // Setting the key column leaves the row under SampleRegistry and adds no history
            // entry, so this view does not rename keys.
            values.DefaultView.GetRowView(new[] { "SampleRegistry" })["Registry"].Value = "ReadOnlyKey";

            MsiRow registry = msi.Tables["Registry"].Rows.GetByKeys("SampleRegistry");
            Assert.Equal("[ProgramFilesFolder]", registry["Value"]);
            Assert.Equal("[ProgramFilesFolder]", values.Rows.Single()["Value"]);
            Assert.Equal(MsiRowState.Modified, values.Rows.Single().RowState);
            Assert.Equal(1, msi.UndoRedoHistory.Count);
            msi.UndoRedoHistory.Undo();
            Assert.Equal("[INSTALLDIR]", registry["Value"]);
            Assert.Equal("[INSTALLDIR]", values.Rows.Single()["Value"]);
        }

        /// <summary>
        /// Public properties have no lower-case letters, like SAMPLEPROPERTY, while Manufacturer is
        /// private. Each flag change raises SomePropertyIsChanged once, four in all, and clearing
        /// both flags empties the view.
        /// </summary>
        [Fact]
        public void ThePropertyFiltersPickPublicAndPrivateProperties()
        {
            Msi msi = TestPackage.Open(TestPackage.Copy());
            MsiCustomPropertyTable properties = msi.PropertyCustomTable;
            var filters = new MsiCustomPropertyTableFilters();
            int changes = 0;
            filters.SomePropertyIsChanged += (sender, e) => changes++;
            properties.FiltersProperty = filters;
            int all = properties.Rows.Count;

            filters.ShowPrivate = false;
            Assert.Contains(properties.Rows, row => (string)row["Property"] == "SAMPLEPROPERTY");
            Assert.DoesNotContain(properties.Rows, row => (string)row["Property"] == "Manufacturer");
            filters.ShowPublic = false;
            Assert.Empty(properties.Rows);
            filters.ShowPrivate = true;
            Assert.Contains(properties.Rows, row => (string)row["Property"] == "Manufacturer");
            Assert.DoesNotContain(properties.Rows, row => (string)row["Property"] == "SAMPLEPROPERTY");
            filters.ShowPublic = true;
            Assert.Equal(all, properties.Rows.Count);
            Assert.Equal(4, changes);
        }

        /// <summary>
        /// A forward link gives this row's column as Source and the referenced column as Target. A
        /// reverse link gives this table's key as Source and the referring column as Target.
        /// Formatted references such as [INSTALLDIR] carry the text in Source and appear only when
        /// the argument is true.
        /// </summary>
        [Fact]
        public void FindsTheRowsARowRefersToAndTheRowsThatReferToIt()
        {
            Msi msi = TestPackage.Open(TestPackage.Copy());
            MsiRow file = msi.Tables["File"].Rows.GetByKeys("ReadmeFile");

            MsiRowLink component = file.GetLinkedRows(true).Single();
            Assert.Equal(new object[] { "Component", "Component_", "Component", false }, new object[] { component.TableName, component.Source, component.Target, component.IsFormatted });
            Assert.Same(msi.Tables["Component"].Rows.GetByKeys("MainComponent"), component.Row);

            List<MsiRowLink> referring = file.GetReverseLinkedRows(true).ToList();
            Assert.Contains(referring, link => link.TableName == "MsiFileHash" && link.Target == "File_" && link.Source == "File");
            Assert.Contains(referring, link => link.TableName == "Component" && link.Target == "KeyPath");

            MsiRow directory = msi.Tables["Directory"].Rows.GetByKeys("INSTALLDIR");
            MsiRowLink formatted = directory.GetReverseLinkedRows(true).Single(link => link.IsFormatted);
            Assert.Equal(new object[] { "Registry", "[INSTALLDIR]", "Value" }, new object[] { formatted.TableName, formatted.Source, formatted.Target });
            Assert.DoesNotContain(directory.GetReverseLinkedRows(false), link => link.IsFormatted);
            MsiRow registry = msi.Tables["Registry"].Rows.GetByKeys("SampleRegistry");
            Assert.Contains(registry.GetLinkedRows(true), link => link.IsFormatted && link.Row == directory && link.Source == "Value: [INSTALLDIR]");
        }

        [Fact]
        public void SoftValidationFindsABadValueAndNotAGoodOne()
        {
            Msi msi = TestPackage.Open(TestPackage.Copy());
            // The configuration is read from the test output folder. A missing file leaves it
            // unloaded without throwing.
            var config = new SoftValidationConfig(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "SoftValidationConfig.xml"));
            msi.SoftValidationConfig = config;
            MsiTable directory = msi.Tables["Directory"];
            MsiColumn defaultDir = directory.Columns["DefaultDir"];
            string details;

            Assert.True(config.IsLoaded);
            Assert.Equal(ValidationColumnType.DefaultDir, defaultDir.SoftValidationColumnType);
            Assert.Equal(ValidationColumnType.Directory_, msi.Tables["Component"].Columns["Directory_"].SoftValidationColumnType);
            // A short part of eight characters passes, while TOOLONGNAME, eleven characters, fails
            // and fills details.
            Assert.True(config.Validate(directory, defaultDir, "SAMPLE~1|Sample Folder", defaultDir.SoftValidationColumnType, out details, msi));
            Assert.False(config.Validate(directory, defaultDir, "TOOLONGNAME|Sample", defaultDir.SoftValidationColumnType, out details, msi));
            Assert.False(string.IsNullOrEmpty(details));
            // Directory_ values must be keys of the Directory table.
            Assert.False(config.Validate(msi.Tables["Component"], msi.Tables["Component"].Columns["Directory_"], "NOSUCHDIR", ValidationColumnType.Directory_, out details, msi));
            Assert.True(config.Validate(msi.Tables["Component"], msi.Tables["Component"].Columns["Directory_"], "INSTALLDIR", ValidationColumnType.Directory_, out details, msi));
            // An identifier starting with a digit and holding a space is rejected.
            Assert.False(config.ValidateIdentifier("1Bad Name", out details));
            // A Command value referring to an undefined property fails.
            Assert.False(config.Validate(msi.Tables["Registry"], msi.Tables["Registry"].Columns["Value"], "[NOSUCHPROPERTY]", ValidationColumnType.Command, out details, msi));
            Assert.False(new SoftValidationConfig(Path.Combine(TestPackage.NewFolder(), "missing.xml")).IsLoaded);
        }

        /// <summary>
        /// Values are read by each column's IndexOf, so they must come in the table's column order.
        /// </summary>
        private static void AddRow(Msi msi, string tableName, params object[] values)
        {
            MsiRow row = msi.Tables[tableName].NewRow();
            foreach (MsiColumn column in msi.Tables[tableName].Columns)
            {
                row[column.ColumnName] = values[column.IndexOf];
            }

            Record(msi, new AddRowOperation(row));
        }

        /// <summary>
        /// Adds the operation to the history before applying it.
        /// </summary>
        private static void Record(Msi msi, BaseUndoRedo operation)
        {
            msi.UndoRedoHistory.Do(operation);
            operation.Do();
        }
    }
}
