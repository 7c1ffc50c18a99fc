/*
 * Runs the add-files pipeline end to end on a copied sample package. Collect fills an
 * InfoContainer the way the add-files dialog does. Add then turns it into one AddFilesOperation
 * through BuildOperations, records it in the history and applies it. Require lets all collected
 * INI files share one component and all shortcuts share another. The tests check the resulting
 * rows, the saved package, undo, redo and history serialization, and for saved packages they call
 * the external msiextract and msiinfo tools by name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Threading;
using Tordadex.MsiEditor.FileOperations;
using Tordadex.MsiEditor.FileOperations.Shortcuts;
using Tordadex.MsiEditor.Lookup.LookupMaps;
using Tordadex.MsiEditor.UndoRedo;
using Xunit;

namespace Tordadex.MsiEditor.Tests
{
    public class AddFilesTests
    {
        /// <summary>
        /// Adds a text file and an INI file, compressed into a new cabinet. It checks that undo
        /// restores every table's row count and that redo and save give the expected rows. It also
        /// checks that msiextract recovers both files byte for byte, and that undoing and saving
        /// again removes the cabinet stream.
        /// </summary>
        [Fact]
        public void TwoFilesGoIntoANewCabinetThatMsiextractExtractsAndUndoTakesThemOut()
        {
            string path = TestPackage.Copy();
            Msi msi = TestPackage.Open(path);
            string folder = TestPackage.NewFolder();
            // The seven characters of Notes plus CR LF become the FileSize of 7 asserted on the
            // saved File row.
            string notes = Write(folder, "Release notes.txt", "Notes\r\n");
            string ini = Write(folder, "settings.ini", "[Main]\r\nName=Sample\r\nMode=1\r\n");
            // Compressed with a new cabinet, the added files take Sequence 2 and 3 after the
            // package's file at 1, and a second Media row ends at 3.
            InfoContainer info = Info(true, true);
            // With iniAsFile true, settings.ini is parsed into IniFile rows and is also added as
            // an ordinary file with its own component.
            Collect(msi, info, new DirectoryInfoContainer("INSTALLDIR", "ProgramFilesFolder", msi, true, null), true, notes, ini);
            // Row counts per table, taken before the add. Undo must bring back exactly this map,
            // which together with the next check shows the IniFile table created by the add is
            // removed again.
            Dictionary<string, int> rowCounts = msi.Tables.ToDictionary(table => table.TableName, table => table.Rows.Count);

            AddFilesOperation operation = Add(msi, info);

            // The whole batch is a single history entry.
            Assert.Same(operation, msi.UndoRedoHistory.Operations.Single());
            operation.Undo();
            // The package had no IniFile table of its own, so undo drops the table instead of
            // leaving it empty.
            Assert.Null(msi.Tables["IniFile"]);
            Assert.Equal(rowCounts, msi.Tables.ToDictionary(table => table.TableName, table => table.Rows.Count));
            // Redone before saving so the saved file holds the added rows. Save(null) writes back
            // to the opened path.
            operation.Do();
            msi.Save(null);

            Msi saved = TestPackage.Open(path);
            MsiRow notesRow = saved.Tables["File"].Rows.GetByKeys("Release_notes.txt");
            MsiRow iniRow = saved.Tables["File"].Rows.GetByKeys("settings.ini");
            // The long name with a space does not fit 8.3, so FileName holds a generated short
            // name and the long name joined by a bar. The key turns the space into an underscore,
            // and the unversioned text file gets a null Version.
            Assert.Equal(new object[] { "Release_notes.txt", "RELEAS~1.TXT|Release notes.txt", 7, DBNull.Value, (short)0, 2 }, Cells(notesRow, "Component_", "FileName", "FileSize", "Version", "Attributes", "Sequence"));
            // settings.ini already fits 8.3, so its FileName has no short and long pair.
            Assert.Equal(new object[] { "settings.ini", "settings.ini", 3 }, Cells(iniRow, "Component_", "FileName", "Sequence"));
            MsiRow component = saved.Tables["Component"].Rows.GetByKeys("Release_notes.txt");
            Assert.Matches(@"^\{[0-9A-F-]{36}\}$", (string)component["ComponentId"]);
            // Each new file gets a component named after its file key, placed in the target folder
            // and with the file as its KeyPath.
            Assert.Equal(new object[] { "INSTALLDIR", (short)0, "Release_notes.txt" }, Cells(component, "Directory_", "Attributes", "KeyPath"));
            MsiRow iniComponent = saved.Tables["Component"].Rows.GetByKeys("IniFile");
            // The INI component sits in TARGETDIR. Its KeyPath must equal the key of the Registry
            // row that Require describes.
            Assert.Equal(new object[] { "TARGETDIR", (short)4 }, Cells(iniComponent, "Directory_", "Attributes"));
            Assert.Equal(iniComponent["KeyPath"], saved.Tables["Registry"].Rows.Single(row => (string)row["Component_"] == "IniFile")["Registry"]);
            // FeatureComponents keys read Feature.Component. Every new component, IniFile
            // included, joins MainFeature beside the existing MainComponent.
            Assert.Equal(
                new[] { "MainFeature.IniFile", "MainFeature.MainComponent", "MainFeature.Release_notes.txt", "MainFeature.settings.ini" },
                saved.Tables["FeatureComponents"].Rows.Select(row => row.GetDictionaryKey()).OrderBy(key => key));
            // Media row 2 covers sequences up to 3. The leading # tells Windows Installer the
            // cabinet is a stream inside the package.
            Assert.Equal(new object[] { 3, "#Cab2.cab" }, Cells(saved.Tables["Media"].Rows.GetByKeys("2"), "LastSequence", "Cabinet"));
            // Both new unversioned files get hash rows beside the package's existing ReadmeFile
            // row.
            Assert.Equal(new[] { "ReadmeFile", "Release_notes.txt", "settings.ini" }, saved.Tables["MsiFileHash"].Rows.Select(row => (string)row["File_"]).OrderBy(key => key));
            // Each key of the INI file becomes one IniFile row, here Name and Mode of section
            // Main, with Action 0 and the shared INI component.
            Assert.Equal(
                new[] { "settings.ini|INSTALLDIR|Main|Name|Sample|0|IniFile", "settings.ini|INSTALLDIR|Main|Mode|1|0|IniFile" },
                saved.Tables["IniFile"].Rows.Select(row => string.Join("|", Cells(row, "FileName", "DirProperty", "Section", "Key", "Value", "Action", "Component_"))));
            saved.Close();

            string extracted = Path.Combine(folder, "extracted");
            Directory.CreateDirectory(extracted);
            // The search below covers all subfolders of the extracted folder, and Single demands
            // exactly one extracted copy of each name.
            TestPackage.Run("msiextract", string.Format("-C \"{0}\" \"{1}\"", extracted, path), folder);
            foreach (string file in new[] { notes, ini })
            {
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Directory.GetFiles(extracted, Path.GetFileName(file), SearchOption.AllDirectories).Single()));
            }

            // Undoing through the history reverses the same operation. The following save must
            // drop the Cab2.cab stream as well as the rows, as the msiinfo stream listing and the
            // reopened row counts confirm.
            msi.UndoRedoHistory.Undo();
            msi.Save(null);
            msi.Close();
            Assert.DoesNotContain("Cab2.cab", Tool("msiinfo", "streams", path));
            Assert.Equal(rowCounts, TestPackage.Open(path).Tables.ToDictionary(table => table.TableName, table => table.Rows.Count));
        }

        /// <summary>
        /// Adds a Docs folder holding a text file and an INI file, plus a Bin subfolder holding a
        /// versioned library and a shortcut. The add is uncompressed and never saved, and the test
        /// checks the rows marked New, the Icon taken from the library and what View selects.
        /// </summary>
        [Fact]
        public void AFolderTreeBringsItsDirectoriesIniEntriesAndAShortcutUncompressed()
        {
            Msi msi = TestPackage.Open(TestPackage.Copy());
            // PushFrame pumps the current dispatcher until the handler clears Continue, so the
            // test waits for OnCompletelyLoaded. The handler is attached before LoadToEnd so the
            // event cannot fire unseen.
            var frame = new DispatcherFrame();
            msi.OnCompletelyLoaded += (sender, e) => frame.Continue = false;
            msi.LoadToEnd(Dispatcher.CurrentDispatcher);
            Dispatcher.PushFrame(frame);
            string docs = Path.Combine(TestPackage.NewFolder(), "Docs");
            string bin = Path.Combine(docs, "Bin");
            Directory.CreateDirectory(bin);
            string text = Write(docs, "a.txt", "A\r\n");
            string ini = Write(docs, "app.ini", "[Main]\r\nName=Sample\r\n");
            string library = Path.Combine(bin, "Core.dll");
            File.Copy(typeof(Msi).Assembly.Location, library);
            string link = Path.Combine(bin, "Start Core.lnk");
            // The link targets the library and starts in Bin. Its description, arguments, icon
            // index and show command come back in the Shortcut row.
            File.WriteAllBytes(link, MakeShellLink(library, bin));
            InfoContainer info = Info(false, false);
            // With iniAsFile false, app.ini yields IniFile rows only and no File row.
            Collect(msi, info, new DirectoryInfoContainer("Docs", "INSTALLDIR", msi, true, info.Directories), false, text, ini);
            // Bin's parent is given as *Docs and ends up as Docs in its Directory row. Both
            // folders share info.Directories.
            Collect(msi, info, new DirectoryInfoContainer("Bin", "*Docs", msi, true, info.Directories), false, library, link);
            string selectedTable = null;
            // View raises SelectTable, and the last table it selects is kept here.
            msi.SelectTable += (table, row, column) => selectedTable = table.TableName;

            Add(msi, info);

            // Directory row values in column order: key, parent and DefaultDir.
            Assert.Equal(new[] { "Docs|INSTALLDIR|Docs", "Bin|Docs|Bin" }, Added(msi, "Directory").Select(row => string.Join("|", row.Values)));
            // Uncompressed, both files carry 8192 where the compressed add stored 0.
            Assert.Equal(
                new[] { "a.txt|a.txt|8192|2|", "Core.dll|Core.dll|8192|3|1.0.0.0" },
                Added(msi, "File").Select(row => string.Join("|", Cells(row, "Component_", "FileName", "Attributes", "Sequence", "Version"))));
            Assert.Equal(new[] { "a.txt" }, Added(msi, "MsiFileHash").Select(row => row["File_"]));
            // With no new cabinet, no Media row is added. The first row's LastSequence grows to
            // cover sequence 3.
            Assert.Equal(3, msi.Tables["Media"].Rows.GetByKeys("1")["LastSequence"]);
            // Component order follows collection. Require adds IniFile while the Docs paths are
            // scanned, then ComponentManager adds a.txt, and the Bin call repeats this with
            // Shortcuts and Core.dll. The link gets no component or File row of its own.
            Assert.Equal(new[] { "IniFile|TARGETDIR", "a.txt|Docs", "Shortcuts|TARGETDIR", "Core.dll|Bin" }, Added(msi, "Component").Select(row => row["Component"] + "|" + row["Directory_"]));
            Assert.Equal(new[] { "app.ini|Docs|Main|Name|Sample|IniFile" }, Added(msi, "IniFile").Select(row => string.Join("|", Cells(row, "FileName", "DirProperty", "Section", "Key", "Value", "Component_"))));
            // The shortcut lands in info.Directory and is named after the link file without .lnk.
            // It targets the library through a [#key] file reference and uses the library as its
            // icon.
            Assert.Equal(
                "INSTALLDIR|STARTC~1|Start Core|Shortcuts|[#Core.dll]|/quiet|Starts the sample|Core.dll|2|7|Bin",
                string.Join("|", Cells(Added(msi, "Shortcut").Single(), "Directory_", "Name", "Component_", "Target", "Arguments", "Description", "Icon_", "IconIndex", "ShowCmd", "WkDir")));
            // The Icon row's data is the whole library, so its size equals the file length.
            Assert.Equal(new FileInfo(library).Length, ((MsiBinary)msi.Tables["Icon"].Rows.GetByKeys("Core.dll")["Data"]).Size);
            Assert.Equal("File", selectedTable);
            // View also selects the new Docs folder in the directory tree, below TARGETDIR,
            // ProgramFilesFolder and the package's Sample folder.
            Assert.True(TreeItemBase.FindTreeItem(msi.LookupMaps.DirectoryMap.DirectoryTree, @"TARGETDIR\ProgramFilesFolder\Sample\Docs").IsSelected);
        }

        /// <summary>
        /// Adds README.TXT to INSTALLDIR, where the package already has readme.txt as ReadmeFile.
        /// It checks that the existing File row is updated instead of a new one being added, that
        /// the serialized history reads back, and that undo restores the old size, sequence and
        /// hash.
        /// </summary>
        [Fact]
        public void AFileTheDirectoryHasReplacesItsRowAndTheHistoryKeepsTheOperation()
        {
            Msi msi = TestPackage.Open(TestPackage.Copy());
            string readme = Write(TestPackage.NewFolder(), "README.TXT", "A newer readme\r\n");
            InfoContainer info = Info(true, true);
            Collect(msi, info, new DirectoryInfoContainer("INSTALLDIR", "ProgramFilesFolder", msi, true, null), true, readme);

            AddFilesOperation operation = Add(msi, info);

            MsiRow row = msi.Tables["File"].Rows.GetByKeys("ReadmeFile");
            // The name matches regardless of case, so the row keeps its key, component and
            // lower-case FileName. FileSize becomes the 16 bytes of the new text and Sequence
            // becomes 2, in the new cabinet.
            Assert.Equal(new object[] { "MainComponent", "readme.txt", 16, 2 }, Cells(row, "Component_", "FileName", "FileSize", "Sequence"));
            // The only row the operation adds is the Media row for the new cabinet.
            Assert.Equal(new[] { "Media" }, operation.Operations.OfType<AddRowOperation>().Select(added => added.TableName));
            // The old HashPart1, which undo puts back, must have been replaced.
            Assert.NotEqual(-1408472770, msi.Tables["MsiFileHash"].Rows.GetByKeys("ReadmeFile")["HashPart1"]);
            string history = Path.Combine(TestPackage.NewFolder(), "history.mopr");
            // Serialize writes the history to a file. DeSerialize reads it back as a history whose
            // single operation keeps its inner operations and its cabinet name.
            msi.UndoRedoHistory.Serialize(history);
            var read = (AddFilesOperation)msi.UndoRedoHistory.DeSerialize(history).Operations.Single();
            Assert.Equal(operation.Operations.Count, read.Operations.Count);
            Assert.Equal("Cab2.cab", read.CabinetName);

            operation.Undo();

            Assert.Equal(new object[] { 35, 1, -1408472770 }, new[] { row["FileSize"], row["Sequence"], msi.Tables["MsiFileHash"].Rows.GetByKeys("ReadmeFile")["HashPart1"] });
        }

        /// <summary>
        /// File.WriteAllText uses UTF-8 without a byte order mark, so for this ASCII text the
        /// character count is the byte count.
        /// </summary>
        private static string Write(string folder, string name, string text)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// A Unicode shell link [MS-SHLLINK] to <paramref name="target"/> (a LinkInfo local path),
        /// started minimized in <paramref name="folder"/>, its icon the second of the target.
        /// </summary>
        internal static byte[] MakeShellLink(string target, string folder)
        {
            // Each int written below takes four little-endian bytes. The header fields add up to 4
            // + 16 + 4 + 32 + 4 + 4 + 12 = 76 bytes, the same value written first.
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(0x4C);
            writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
            writer.Write(0x02 | 0x04 | 0x10 | 0x20 | 0x40 | 0x80);
            writer.Write(new byte[4 + 24 + 4]);
            // These two header values come back as IconIndex 2 and ShowCmd 7 in the Shortcut row
            // the folder tree test checks.
            writer.Write(2);
            writer.Write(7);
            writer.Write(new byte[2 + 2 + 4 + 4]);

            // The LinkInfo block holds seven four-byte fields (0x1C bytes), this 17-byte volume
            // block, the ASCII path with its NUL, and one more zero byte. Offsets count from the
            // block start. For a 20-character target the path takes 21 bytes, the path offset is
            // 0x1C + 17 = 45, the last offset is 66 (the extra zero byte) and the block size is
            // 67.
            byte[] volume = { 0x11, 0, 0, 0, 3, 0, 0, 0, 0x78, 0x56, 0x34, 0x12, 0x10, 0, 0, 0, 0 };
            byte[] basePath = Encoding.ASCII.GetBytes(target + "\0");
            int baseOffset = 0x1C + volume.Length;
            writer.Write(baseOffset + basePath.Length + 1);
            writer.Write(0x1C);
            writer.Write(1);
            writer.Write(0x1C);
            writer.Write(baseOffset);
            writer.Write(0);
            writer.Write(baseOffset + basePath.Length);
            writer.Write(volume);
            writer.Write(basePath);
            writer.Write((byte)0);

            // Each string is a count of characters followed by UTF-16 text at two bytes per
            // character. The description, working folder and arguments reappear in the Shortcut
            // row.
            foreach (string text in new[] { "Starts the sample", folder, "/quiet", target })
            {
                writer.Write((ushort)text.Length);
                writer.Write(Encoding.Unicode.GetBytes(text));
            }

            // A four-byte zero ends the link.
            writer.Write(0);
            return stream.ToArray();
        }

        /// <summary>
        /// Reads the named cells in the given order, so a row can be compared with an expected
        /// array.
        /// </summary>
        private static object[] Cells(MsiRow row, params string[] columns)
        {
            return columns.Select(column => row[column]).ToArray();
        }

        /// <summary>
        /// Rows still in the New state. Used where the test never saves.
        /// </summary>
        private static List<MsiRow> Added(Msi msi, string tableName)
        {
            return msi.Tables[tableName].Rows.Where(row => row.RowState == MsiRowState.New).ToList();
        }

        /// <summary>
        /// Runs the tool with the command and the quoted path and returns what it printed. Output
        /// is read to the end before WaitForExit so a full output pipe cannot stall the child
        /// process.
        /// </summary>
        private static string Tool(string tool, string command, string path)
        {
            var start = new ProcessStartInfo(tool, string.Format("{0} \"{1}\"", command, path)) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// What AddFilesViewModel.SaveFiles does with the containers after its licence check.
        /// </summary>
        private static AddFilesOperation Add(Msi msi, InfoContainer info)
        {
            var build = new BuildOperations(msi, info);
            // Bundles the cell edits, table creations and new rows that BuildOperations worked out
            // from the containers.
            var operation = new AddFilesOperation(build.EditCellOperations, build.AddTablesOperations, build.NewRows, msi);
            // Recorded in the history first and applied next, the same order every test helper
            // here uses.
            msi.UndoRedoHistory.Do(operation);
            operation.Do();
            // View selects the File table and the new folder in the directory tree.
            operation.View();
            ShortNamesHelper.ResetShortFileNamesCounter();
            return operation;
        }

        /// <summary>
        /// Empty containers for one add into INSTALLDIR under MainFeature. The two flags choose
        /// between a new cabinet and uncompressed files listed under the existing Media row.
        /// </summary>
        private static InfoContainer Info(bool compressed, bool newCabinet)
        {
            return new InfoContainer
            {
                Components = new List<ComponentInfoContainer>(),
                Directories = new List<DirectoryInfoContainer>(),
                ExistingFiles = new List<FileInfoContainer>(),
                Files = new List<FileInfoContainer>(),
                Directory = "INSTALLDIR",
                Feature = "MainFeature",
                IsCompressed = compressed,
                IsNewCabRequired = newCabinet,
                IniFiles = new List<IniFile>(),
                Shortcuts = new List<ShellLink>(),
            };
        }

        /// <summary>
        /// The containers AddFilesViewModel collects for <paramref name="paths"/> added to
        /// <paramref name="folder"/>: INI files go to the IniFile table (and, with
        /// <paramref name="iniAsFile"/>, to the File table too), shortcuts to the Shortcut table,
        /// the other files into new components or over the package's file they replace.
        /// </summary>
        private static void Collect(Msi msi, InfoContainer info, DirectoryInfoContainer folder, bool iniAsFile, params string[] paths)
        {
            // A folder that maps to an existing package folder is not listed, so it gets no
            // Directory row.
            if (folder.ExitingFolderName == null)
            {
                info.Directories.Add(folder);
            }

            var files = new List<FileInfoContainer>();
            foreach (string path in paths)
            {
                // Each container is built with the list of files collected so far in this call.
                var file = new FileInfoContainer(path, folder, msi, files);
                files.Add(file);
                if (file.IsIni)
                {
                    // Every INI file shares the IniFile component, and its DirProperty is the
                    // folder's key.
                    info.IniFiles.Add(new IniFile(path) { ComponentName = "IniFile", DirProperty = folder.KeyName });
                    // An ignored file is left out of the components built below.
                    file.IsIgnored = !iniAsFile;
                    Require(msi, info, "IniFile");
                }
                else if (file.IsLnk)
                {
                    info.Shortcuts.Add(new ShellLink(path));
                    Require(msi, info, "Shortcuts");
                }
            }

            // ComponentManager is given the components already collected, so a second Collect call
            // builds on the first. Replaced package files go to Files as well as ExistingFiles,
            // which the README test relies on.
            var manager = new ComponentManager(folder, msi, info.Components) { FeatureName = info.Feature };
            manager.SetFiles(files.FindAll(file => !file.IsIgnored));
            info.Components.AddRange(manager.Components);
            info.ExistingFiles.AddRange(manager.ExistingFiles);
            info.Files.AddRange(manager.ExistingFiles);
        }

        /// <summary>
        /// The component, kept by a registry value, that AddFilesViewModel makes for INI entries
        /// and shortcuts.
        /// </summary>
        private static void Require(Msi msi, InfoContainer info, string name)
        {
            // Several INI files or shortcuts share one component. Only the first request creates
            // it.
            if (info.Components.Any(component => component.KeyName == name))
            {
                return;
            }

            // reg followed by a GUID's 32 hex digits gives a 35-character Registry key that also
            // serves as the component's KeyPath.
            string registry = ("reg" + Guid.NewGuid()).Replace("-", string.Empty);
            // The dummy Registry row is the component's key path. The component lives in
            // TARGETDIR, and the row points back to it through Component_.
            info.Components.Add(new ComponentInfoContainer(new DirectoryInfoContainer("TARGETDIR", string.Empty, msi, false, null), msi)
            {
                KeyName = name,
                KeyPath = registry,
                Feature = info.Feature,
                GUID = Guid.NewGuid(),
                IsRequired = true,
                DummyKeyPath = new Dictionary<string, object>
                {
                    { "Registry", registry }, { "Root", 1 }, { "Key", @"Software\[ProductName]\[ProductVersion]" }, { "Name", "[Date]_[Time]" }, { "Value", "[ProductCode]" }, { "Component_", name },
                },
            });
        }
    }
}
