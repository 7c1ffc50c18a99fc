/*
 * Checks that opening a package exposes its tables, columns, key columns, rows and summary
 * information. It also checks that a file the process cannot write opens read-only and that a
 * missing file or a non-database file raises MsiOpenDatabaseException. Finally it checks that
 * LoadToEnd completes on the dispatcher. Each test opens its own fresh copy, so edits and file
 * attributes in one test never reach another.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Tordadex.MsiEditor.Exceptions;
using Xunit;

namespace Tordadex.MsiEditor.Tests
{
    public class OpenPackageTests
    {
        [Fact]
        public void OpensThePackageWithItsTablesRowsAndColumns()
        {
            Msi msi = TestPackage.Open(TestPackage.Copy());

            Assert.False(msi.IsReadOnlyMode);
            // An unknown table name gives null from the indexer, not an exception, so callers must
            // null-check table lookups.
            Assert.Null(msi.Tables["NoSuchTable"]);
            Assert.Equal(4, msi.Tables["Directory"].Rows.Count);
            // RowCountInDataBase is the count of rows stored in the file, checked apart from
            // Rows.Count; File holds one row in the sample.
            Assert.Equal(1, msi.Tables["File"].RowCountInDataBase);
            Assert.True(msi.Tables["Binary"].IsEmpty);
            MsiTable registry = msi.Tables["Registry"];
            Assert.Equal(new[] { "Registry", "Root", "Key", "Name", "Value", "Component_" }, registry.Columns.Select(column => column.ColumnName));
            Assert.Equal(typeof(short), registry.Columns["Root"].DataType);
            Assert.Equal(typeof(string), registry.Columns["Key"].DataType);
            Assert.True(registry.Columns["Registry"].ColumnInfo.IsRequired);
            Assert.False(registry.Columns["Name"].ColumnInfo.IsRequired);
            // Stream columns surface with MsiBinary as their data type.
            Assert.Equal(typeof(MsiBinary), msi.Tables["Binary"].Columns["Data"].DataType);
            Assert.Equal(new[] { "Feature_", "Component_" }, msi.Tables["FeatureComponents"].KeyColumns.Select(column => column.ColumnName));
            // The check accepts a package without _Validation; when that table is present it must
            // count as a system table.
            Assert.True(msi.Tables["_Validation"] == null || msi.Tables["_Validation"].IsSystem);
            Assert.False(registry.IsSystem);
            // GetByKeys takes the primary key values in key order, so a single-key table needs one
            // value; an unknown key gives null, as the last assertion checks.
            MsiRow row = registry.Rows.GetByKeys("SampleRegistry");
            Assert.Equal(new object[] { (short)2, @"Software\Sample Maker\Sample", "[INSTALLDIR]" }, new[] { row["Root"], row["Key"], row["Value"] });
            // A column left null in the stored row reads back as DBNull.Value, not as null.
            Assert.Equal(DBNull.Value, msi.Tables["Shortcut"].Rows.GetByKeys("ReadmeShortcut")["Arguments"]);
            Assert.Null(registry.Rows.GetByKeys("NoSuchRow"));
        }

        [Fact]
        public void ReadsTheSummaryInformation()
        {
            Msi msi = TestPackage.Open(TestPackage.Copy());
            MsiSummaryInformation summary = msi.SummaryInformation;

            Assert.Equal("Sample package", summary.Subject);
            Assert.Equal("Sample Maker", summary.Author);
            Assert.Equal("Made for the tests", summary.Comments);
            Assert.Equal("Intel", summary.Platform);
            Assert.Equal("1033", summary.Language);
            Assert.Equal(200, summary.PageCount);
            Assert.Equal(2, summary.Security);
            Assert.True(summary.IsCompressed);
            // The package code is a braced upper-case GUID: 36 characters of hex digits and dashes
            // between the braces.
            Assert.Matches("^{[0-9A-F-]{36}}$", summary.PackageCode);
            Assert.Equal(summary.PackageCode, msi.PackageCode);
            Assert.Equal(msi.PackageCode, msi.GetUnicIdentifier());
            Assert.False(string.IsNullOrEmpty(summary.CreateDate));
        }

        [Fact]
        public void OpensAFileThatCannotBeWrittenReadOnly()
        {
            string path = TestPackage.Copy();
            // Only the file attribute changes, and that is enough for Load to fall back to
            // read-only mode while it still reads the rows.
            File.SetAttributes(path, FileAttributes.ReadOnly);

            Msi msi = TestPackage.Open(path);

            Assert.True(msi.IsReadOnlyMode);
            Assert.Equal(1, msi.Tables["Registry"].Rows.Count);
        }

        [Fact]
        public void RefusesAMissingFileAndAFileThatIsNoDatabase()
        {
            string folder = TestPackage.NewFolder();
            string text = Path.Combine(folder, "text.msi");
            File.WriteAllText(text, "no database");

            Assert.Throws<MsiOpenDatabaseException>(() => TestPackage.Open(Path.Combine(folder, "missing.msi")));
            Assert.Throws<MsiOpenDatabaseException>(() => TestPackage.Open(text));
        }

        [Fact]
        public void LoadToEndReportsThroughTheDispatcher()
        {
            Msi msi = TestPackage.Open(TestPackage.Copy());
            // IsLoading is raised first so the test can see LoadToEnd clear it.
            msi.IsLoading = true;
            bool reset = false;
            var frame = new DispatcherFrame();
            msi.ResetCursorEvent += () => reset = true;
            // Ending the frame from OnCompletelyLoaded makes PushFrame return only once the load
            // reports completion; without this handler the test would pump forever.
            msi.OnCompletelyLoaded += (sender, e) => frame.Continue = false;

            msi.LoadToEnd(Dispatcher.CurrentDispatcher);
            Dispatcher.PushFrame(frame);

            Assert.True(reset);
            Assert.False(msi.IsLoading);
            // WaitOne(0) polls each table's reset event without blocking, so the check fails if
            // any table is still loading or has not signalled.
            Assert.True(msi.Tables.All(table => !table.IsTableloading && table.TableResetEvent.WaitOne(0)));
        }
    }
}
