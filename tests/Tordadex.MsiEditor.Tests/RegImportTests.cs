/*
 * Exercises the .reg import path. RegFileObject parses a file into a map from full key path to
 * named values, and RegItem rows are built from those values. ImportRegFileOperation then assigns
 * components and writes Registry, Component and FeatureComponents rows, and the tests check undo,
 * redo, serialization, cancellation and saving. The file also covers a failing parse started from
 * the thread pool and the conversion of typed entered values into Registry table syntax. Packages
 * are fresh copies, and .reg text is written to temporary files in a chosen encoding.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using Tordadex.MsiEditor.Helpers;
using Tordadex.MsiEditor.Lookup;
using Tordadex.MsiEditor.Registry;
using Tordadex.MsiEditor.UndoRedo;
using Tordadex.MsiEditor.Wpf.ViewModels;
using Xunit;

namespace Tordadex.MsiEditor.Tests
{
    public class RegImportTests
    {
        /// <summary>
        /// Holds every value form the parser must handle: the default value @, escaped quotes and
        /// backslashes, a dword that wraps to -1, plain and typed hex, and a hex list continued
        /// with a trailing backslash. It also holds a value marked for deletion with =-, a deleted
        /// key whose values must be dropped, and an empty hex(0) value.
        /// </summary>
        private const string Version5File = @"Windows Registry Editor Version 5.00

; every kind of value
[HKEY_LOCAL_MACHINE\Software\Sample Maker\Sample]
@=""Default""
""Quoted""=""say \""hi\"" in C:\\dir""
""Count""=dword:0000001f
""Negative""=dword:ffffffff
""Bytes""=hex:01,02,FF
""Expand""=hex(2):25,00,50,00,41,00,54,00,48,00,25,00,00,00
""Multi""=hex(7):61,00,00,00,62,00,63,00,00,00,00,00
""Quad""=hex(b):01,00,00,00,00,00,00,00
""Long""=hex:00,01,02,\
  03,04
""Old""=-

[HKEY_CURRENT_USER\Software\Other]
""Text""=hex(1):41,00,00,00
""Little""=hex(4):10,00,00,00

[-HKEY_CLASSES_ROOT\Gone]
""Ignored""=""x""

[HKEY_CLASSES_ROOT\.smp]
@=""SampleFile""

[HKEY_USERS\.DEFAULT\None]
""Empty""=hex(0):
";

        [Fact]
        public void ReadsEveryKindOfValueOfAUnicodeFile()
        {
            // Written as UTF-16 with a byte-order mark, the encoding that goes with the version 5
            // header.
            var file = new RegFileObject(Write(Version5File, Encoding.Unicode));

            Assert.False(file.IsParsingError);
            // Keys come back in file order, and the deleted key [-HKEY_CLASSES_ROOT\Gone] is
            // absent along with its value.
            Assert.Equal(
                new[] { @"HKEY_LOCAL_MACHINE\Software\Sample Maker\Sample", @"HKEY_CURRENT_USER\Software\Other", @"HKEY_CLASSES_ROOT\.smp", @"HKEY_USERS\.DEFAULT\None" },
                file.RegValues.Keys);
            Dictionary<string, RegValueObject> sample = file.RegValues[@"HKEY_LOCAL_MACHINE\Software\Sample Maker\Sample"];
            // Each value renders as name=type:text. The default value has an empty name, and dword
            // text is signed decimal, so 0x1f gives 31 and 0xffffffff gives -1. Binary text is
            // lower-case hex bytes, the multi-string keeps a newline after every part, the
            // continued Long line joins into five bytes, and Old is missing.
            Assert.Equal(
                new[]
                {
                    "=REG_SZ:Default", "Quoted=REG_SZ:say \"hi\" in C:\\dir", "Count=REG_DWORD:31", "Negative=REG_DWORD:-1",
                    "Bytes=REG_BINARY:01,02,ff", "Expand=REG_EXPAND_SZ:%PATH%", "Multi=REG_MULTI_SZ:a" + Environment.NewLine + "bc" + Environment.NewLine,
                    "Quad=REG_QWORD:01,00,00,00,00,00,00,00", "Long=REG_BINARY:00,01,02,03,04"
                },
                sample.Select(value => value.Key + "=" + value.Value.Type + ":" + value.Value.Value));
            Assert.All(sample.Values, value => Assert.Equal(@"Software\Sample Maker\Sample", value.ParentKeyWithoutRoot));
            // RootIndex follows the hive: HKEY_LOCAL_MACHINE is 2, HKEY_CURRENT_USER 1,
            // HKEY_CLASSES_ROOT 0 and HKEY_USERS 3, as the later assertions also show.
            Assert.Equal(2, sample["Count"].RootIndex);

            RegValueObject text = file.RegValues[@"HKEY_CURRENT_USER\Software\Other"]["Text"];
            Assert.Equal(new object[] { 1, @"HKEY_CURRENT_USER\Software\Other", "REG_SZ", "A" }, new object[] { text.RootIndex, text.ParentKey, text.Type, text.Value });
            // hex(4) is read as a little-endian dword, so the bytes 10,00,00,00 give 16.
            Assert.Equal("16", file.RegValues[@"HKEY_CURRENT_USER\Software\Other"]["Little"].Value);
            Assert.Equal(0, file.RegValues[@"HKEY_CLASSES_ROOT\.smp"][string.Empty].RootIndex);
            RegValueObject empty = file.RegValues[@"HKEY_USERS\.DEFAULT\None"]["Empty"];
            // hex(0) with no bytes becomes an empty REG_BINARY value.
            Assert.Equal(new object[] { 3, "REG_BINARY", string.Empty }, new object[] { empty.RootIndex, empty.Type, empty.Value });
        }

        [Fact]
        public void ReadsAnAnsiFileAndFlagsMalformedLinesWhileReadingTheOthers()
        {
            // In this REGEDIT4 file each character of the hex(2) value is one byte, and the value
            // reads back as %TMP% without its trailing zero.
            var file = new RegFileObject(Write(
                "REGEDIT4\r\n\r\n\"Orphan\"=\"before any key\"\r\n[HKEY_LOCAL_MACHINE\\Software\\Ansi]\r\n\"Expand\"=hex(2):25,54,4d,50,25,00\r\n"
                + "\"Broken\"=dword:xyz\r\n\"BadHex\"=hex:0g\r\n\"Unclosed\"=\"abc\r\nnot a value\r\n\"Good\"=\"still read\"\r\n"
                + "[HKEY_CURRENT_CONFIG\\Software]\r\n\"Skipped\"=\"x\"\r\n[HKEY_LOCAL_MACHINE\\Software\\Unclosed\r\n",
                Encoding.ASCII));

            // Malformed lines set IsParsingError but do not stop parsing. The value before any
            // key, the bad dword, the bad hex, the unclosed quote and the stray text line are each
            // dropped, while Good after them is still read.
            Assert.True(file.IsParsingError);
            // The HKEY_CURRENT_CONFIG key and its value are not kept, and the key line missing its
            // closing bracket adds no key.
            Assert.Equal(new[] { @"HKEY_LOCAL_MACHINE\Software\Ansi" }, file.RegValues.Keys);
            Dictionary<string, RegValueObject> values = file.RegValues[@"HKEY_LOCAL_MACHINE\Software\Ansi"];
            Assert.Equal(new[] { "Expand", "Good" }, values.Keys);
            Assert.Equal("%TMP%", values["Expand"].Value);
            Assert.Equal("REG_EXPAND_SZ", values["Expand"].Type);

            // Without a version header line the whole file is refused: it is flagged as an error
            // and no values are read.
            var noHeader = new RegFileObject(Write("[HKEY_LOCAL_MACHINE\\Software\\X]\r\n\"A\"=\"b\"\r\n", Encoding.ASCII));
            Assert.True(noHeader.IsParsingError);
            Assert.Empty(noHeader.RegValues);
        }

        [Fact]
        public void ImportAddsRegistryRowsAndANewComponentInTheFeatureAndUndoesThem()
        {
            Msi msi = TestPackage.Open(TestPackage.Copy());
            // The counts are taken before the import so the test can check the added rows and
            // their removal after Undo.
            int registryRows = msi.Tables["Registry"].Rows.Count, componentRows = msi.Tables["Component"].Rows.Count, featureComponentRows = msi.Tables["FeatureComponents"].Rows.Count;
            var operation = new ImportRegFileOperation(msi);
            ObservableCollection<RegItem> items = Items(
                "Windows Registry Editor Version 5.00\r\n[HKEY_LOCAL_MACHINE\\Software\\Sample Maker\\Sample]\r\n\"Imported\"=\"yes\"\r\n"
                + "[HKEY_CURRENT_USER\\Software\\New]\r\n\"One\"=dword:00000001\r\n\"Two\"=\"2\"\r\n");
            operation.RegItems = items;
            // UpdateComponentFields gives each item a component. The value under the key the
            // package already has gets MainComponent, and both values under the new key share one
            // new component. AddNewComponents then offers that new component beside MainComponent
            // in the items' lists.
            operation.UpdateComponentFields();
            operation.AddNewComponents(items);

            Assert.Equal("MainComponent", items[0].Component.Name);
            Assert.False(items[0].Component.IsNew);
            Assert.True(items[1].Component.IsNew);
            Assert.Equal(items[1].Component.Name, items[2].Component.Name);
            Assert.Equal(new[] { "MainComponent", items[1].Component.Name }, items[1].ComponentList.Select(item => item.Name));

            operation.SelectedNewFeatureName = "MainFeature";
            operation.Dispatcher = Dispatcher.CurrentDispatcher;
            // The import runs first on a worker while this thread pumps the dispatcher given to
            // it, and it is recorded in the history only after it has run.
            RunOnWorker(operation.Do);
            msi.UndoRedoHistory.Do(operation);

            string component = items[1].Component.Name;
            MsiTable registry = msi.Tables["Registry"];
            Assert.Equal(registryRows + 3, registry.Rows.Count);
            MsiRow imported = registry.Rows.Single(row => (string)row["Name"] == "Imported");
            // The imported value takes root 2, the key path without the hive, and the existing
            // component MainComponent.
            Assert.Equal(new object[] { (short)2, @"Software\Sample Maker\Sample", "yes", "MainComponent" }, new[] { imported["Root"], imported["Key"], imported["Value"], imported["Component_"] });
            MsiRow newComponent = msi.Tables["Component"].Rows.GetByKeys(component);
            // The new component lives in TARGETDIR with Attributes 4 and gets a fresh braced
            // upper-case GUID as its ComponentId.
            Assert.Equal(new object[] { "TARGETDIR", (short)4 }, new[] { newComponent["Directory_"], newComponent["Attributes"] });
            Assert.Matches("^{[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}}$", (string)newComponent["ComponentId"]);
            // KeyPath names one of the component's own Registry rows, here the row under
            // HKEY_CURRENT_USER\Software\New with root 1.
            MsiRow keyPath = registry.Rows.GetByKeys((string)newComponent["KeyPath"]);
            Assert.Equal(new object[] { (short)1, @"Software\New", component }, new[] { keyPath["Root"], keyPath["Key"], keyPath["Component_"] });
            Assert.NotNull(msi.Tables["FeatureComponents"].Rows.GetByKeys("MainFeature." + component));
            Assert.Equal(componentRows + 1, msi.Tables["Component"].Rows.Count);

            string historyFile = Path.Combine(TestPackage.NewFolder(), "history.mopr");
            msi.UndoRedoHistory.Serialize(historyFile);
            // The import round-trips through the history file with its five inner operations
            // intact.
            Assert.Equal(5, ((ImportRegFileOperation)msi.UndoRedoHistory.DeSerialize(historyFile).Operations[0]).Operations.Count);

            msi.UndoRedoHistory.Undo();
            Assert.Equal(new[] { registryRows, componentRows, featureComponentRows }, new[] { registry.Rows.Count, msi.Tables["Component"].Rows.Count, msi.Tables["FeatureComponents"].Rows.Count });
            // Undo restores all three row counts and clears IsChanged, so the package counts as
            // unedited again.
            Assert.False(msi.IsChanged);

            msi.UndoRedoHistory.Redo();
            string saved = Path.Combine(TestPackage.NewFolder(), "saved.msi");
            // Redo followed by Save to a new path: the reopened package must hold the same rows
            // and KeyPath, which shows that the redone rows reach the file.
            msi.Save(saved);
            Msi reopened = TestPackage.Open(saved);
            Assert.Equal(registryRows + 3, reopened.Tables["Registry"].Rows.Count);
            Assert.Equal(@"Software\New", reopened.Tables["Registry"].Rows.GetByKeys((string)newComponent["KeyPath"])["Key"]);
        }

        [Fact]
        public void ACancelledImportLeavesThePackageAsItWas()
        {
            // With no Registry table in the package, the test adds one below, and cancellation
            // must remove it again.
            Msi msi = TestPackage.Open(TestPackage.CopyWithoutRegistry());
            int componentRows = msi.Tables["Component"].Rows.Count;
            var operation = new ImportRegFileOperation(msi);
            operation.RegItems = Items(Version5File);
            operation.UpdateComponentFields();
            operation.AddNewComponents(operation.RegItems);
            operation.SelectedNewFeatureName = "MainFeature";
            // The Registry table is added here, and MsiChanged cancels the import as soon as a
            // Registry row changes, so the import stops after its first row; the assertions then
            // require even this table to be gone.
            msi.AddPredefinedTable(Lookup.MsiStandartTables.MsiStandardTables.Registry);
            // The |= operator keeps the flag set once it is raised, whatever later events report.
            msi.MsiChanged += (table, row, column, change) => operation.isCanceled |= table.TableName == "Registry" && row != null;

            // Do is called directly on the test thread, with no Dispatcher set.
            operation.Do();

            Assert.True(operation.isCanceled);
            Assert.Null(msi.Tables["Registry"]);
            Assert.Equal(componentRows, msi.Tables["Component"].Rows.Count);
            Assert.False(msi.IsChanged);
        }

        [Fact]
        public void AParseThatFailsBehindTheProgressWindowIsNotTakenAsDone()
        {
            string path = TestPackage.Copy();
            // With the Component table dropped, the parse cannot complete, and the test expects
            // the operation to end marked cancelled.
            TestPackage.Run("msibuild", string.Format("\"{0}\" -q \"DROP TABLE `Component`\"", path), TestPackage.DataFolder);
            var operation = new ImportRegFileOperation(TestPackage.Open(path)) { RegItems = Items(Version5File) };
            var closed = new ManualResetEvent(false);
            using (var progress = new ImportProgressBarViewModel(ImportOperationType.Parse) { SearchRegFileOperation = operation })
            {
                // The window-close event is the only signal that the run ended, so the test waits
                // on it.
                progress.CloseWindowEvent += () => closed.Set();
                // Started from the thread pool, as from a thread without a synchronization context.
                ThreadPool.QueueUserWorkItem(state => progress.OperationRun());
                // The 30-second bound keeps a hung run from blocking the test run forever.
                Assert.True(closed.WaitOne(30000));
            }

            Assert.True(operation.isCanceled);
        }

        [Fact]
        public void EnteredValuesTakeTheRegistryTableSyntaxOfTheirType()
        {
            // Typed values take Registry table prefixes. An integer is trimmed and given #, an
            // expandable string gets #%, and binary gets #x with its separators removed and its
            // case kept. A string starting with # gets a second # so it is not read as a number.
            Assert.Equal("#42", Helper.GetMsiValueFromString(" 42 ", RegistryType.integer));
            Assert.Equal("#%%TEMP%\\x", Helper.GetMsiValueFromString("%TEMP%\\x", RegistryType.expandable));
            Assert.Equal("#x0A0bFF", Helper.GetMsiValueFromString("0A,0b FF", RegistryType.binary));
            // Multi-line values join their lines with [~]: a trailing newline is dropped, a single
            // line is wrapped as [~]a[~], and an empty value gives [~] alone.
            Assert.Equal("a[~]b", Helper.GetMsiValueFromString("a\r\nb\r\n", RegistryType.multilineString));
            Assert.Equal("[~]a[~]", Helper.GetMsiValueFromString("a", RegistryType.multilineString));
            Assert.Equal("[~]", Helper.GetMsiValueFromString(string.Empty, RegistryType.multilineString));
            Assert.Equal("##1 text", Helper.GetMsiValueFromString("#1 text", RegistryType.singleline));
            Assert.Equal("plain", Helper.GetMsiValueFromString("plain", RegistryType.singleline));
        }

        private static string Write(string text, Encoding encoding)
        {
            // Each file gets a fresh folder, so the fixed file name never clashes between tests.
            string path = Path.Combine(TestPackage.NewFolder(), "values.reg");
            File.WriteAllText(path, text, encoding);
            return path;
        }

        /// <summary>
        /// The import window's rows for a .reg file, as ImportRegFileViewModel makes them.
        /// </summary>
        private static ObservableCollection<RegItem> Items(string text)
        {
            var file = new RegFileObject(Write(text, Encoding.Unicode));
            // Flattens the keys into their values in file order, one RegItem per value.
            return new ObservableCollection<RegItem>(file.RegValues.SelectMany(key => key.Value).Select(value =>
                new RegItem(value.Key, value.Value.Value, value.Value.RootIndex, value.Value.ParentKey, value.Value.ParentKeyWithoutRoot, value.Value.Type)));
        }

        /// <summary>
        /// Runs <paramref name="action"/> on a worker thread while this thread's dispatcher runs,
        /// as the import's progress window does.
        /// </summary>
        private static void RunOnWorker(Action action)
        {
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            var frame = new DispatcherFrame();
            Exception error = null;
            var worker = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    // The exception is kept and asserted after the frame ends, because an
                    // unhandled exception on the worker thread would end the process instead of
                    // failing the test.
                    error = ex;
                }

                // Ending the frame is queued at Normal priority on this thread's dispatcher, so
                // work the action posted earlier at that priority runs first.
                dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => frame.Continue = false));
            });
            worker.Start();
            // PushFrame keeps this thread's dispatcher pumping, so calls the action makes back
            // onto this thread can run while the test waits.
            Dispatcher.PushFrame(frame);
            Assert.Null(error);
        }
    }
}
