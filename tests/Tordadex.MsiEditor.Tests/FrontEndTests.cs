/*
 * Tests for the program's front-end classes that run without a UI: the licence key check, the
 * recent-files list kept in an XML file, and the table list view model over an opened package. The
 * recent-files test checks the ten-entry limit, that a repeated path moves to the front, and that
 * a removal is saved, by reading the same file back with a second manager.
 */
using System;
using System.IO;
using System.Linq;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Wpf.Licensing;
using Tordadex.MsiEditor.Wpf.ViewModels;
using Xunit;

namespace Tordadex.MsiEditor.Tests
{
    /// <summary>
    /// The program's own classes whose code touches no WPF type.
    /// </summary>
    public class FrontEndTests
    {
        [Fact]
        public void TheLicenceCheckRefusesAMadeUpKey()
        {
            Assert.False(KeyValidator.IsValid("MADE-UP-KEY-1234"));
            // Sixteen bytes in Base64 are well-formed Base64 but still not a valid key, just like
            // free text and the empty string.
            Assert.False(KeyValidator.IsValid(Convert.ToBase64String(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 })));
            Assert.False(KeyValidator.IsValid(string.Empty));
        }

        [Fact]
        public void TheRecentFilesListKeepsItsLimitAndDropsAMissingFile()
        {
            string list = Path.Combine(TestPackage.NewFolder(), "RecentFiles.xml");
            var recent = new RecentFilesManager(list);
            // Eleven saves go over the limit of ten, so the oldest entry, package0, is dropped.
            for (int index = 0; index < 11; index++)
            {
                recent.SaveRecentFile(Path.Combine("folder", "package" + index + ".msi"));
            }

            // A path that differs only in letter case moves the existing entry to the front
            // instead of adding one, and the entry keeps its first, lower-case spelling.
            recent.SaveRecentFile(Path.Combine("folder", "PACKAGE5.msi"));
            Assert.Equal(10, recent.RecentFiles.Count);
            Assert.Equal(Path.Combine("folder", "package5.msi"), recent.RecentFiles[0].FilePath);
            Assert.DoesNotContain(recent.RecentFiles, file => file.FilePath.EndsWith("package0.msi", StringComparison.Ordinal));

            recent.RemoveRecentFile(Path.Combine("folder", "package7.msi"));
            // The removal is written to the list file, so a new manager reading that file finds
            // nine entries.
            Assert.Equal(9, new RecentFilesManager(list).RecentFiles.Count);
        }

        [Fact]
        public void TheTableListShowsTheTablesWithRowsAndAllOnRequest()
        {
            Msi msi = TestPackage.Open(TestPackage.Copy());
            var tables = new TableListViewModel(msi);

            // By default the list holds only tables whose default view has rows; the sample's
            // Binary table is expected to be empty.
            Assert.Equal(msi.Tables.Count(table => table.DefaultView.Count > 0), tables.Tables.Count);
            Assert.DoesNotContain(tables.Tables, table => table.TableName == "Binary");
            // Passing true lists every table, sorted by name; passing false hides the empty ones
            // again.
            tables.HideEmptyTables(true);
            Assert.Equal(msi.Tables.Count, tables.Tables.Count);
            Assert.Equal(tables.Tables.Select(table => table.TableName).OrderBy(name => name), tables.Tables.Select(table => table.TableName));
            tables.HideEmptyTables(false);
            Assert.DoesNotContain(tables.Tables, table => table.TableName == "Binary");
        }
    }
}
