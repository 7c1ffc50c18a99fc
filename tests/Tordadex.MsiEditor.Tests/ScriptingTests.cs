/*
 * Checks ScriptsHandler's scriptlet libraries, which are XML files in a folder validated against
 * the ScriptXmlValidation schema. The tests save, reload, rename, move and delete scriptlets, and
 * check that invalid libraries are skipped and reported. They also run a scriptlet on a package
 * through an external script host and edit a body in an external editor, both played by small
 * shell scripts. ScriptHostPath, Messages and HasScriptErrors are static, so tests clear or
 * restore them.
 */
using System;
using System.IO;
using System.Linq;
using Tordadex.MsiEditor.ActiveScripting;
using Tordadex.MsiEditor.UndoRedo;
using Xunit;

namespace Tordadex.MsiEditor.Tests
{
    public class ScriptingTests
    {
        private static string Xsd
        {
            // The schema is read from the test output folder, so
            // ActiveScripting/ScriptXmlValidation.xsd must exist there.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ActiveScripting", "ScriptXmlValidation.xsd"); }
        }

        [Fact]
        public void SavesReadsEditsAndDeletesScriptletsInALibrary()
        {
            string folder = TestPackage.NewFolder();
            string library = Path.Combine(folder, "defaultLib.xml");
            var handler = new ScriptsHandler(folder, Xsd);

            // Added as the edit window does it: a new scriptlet copied into the selection, saved.
            var added = new ScriptInfo { Name = "Fix", SubName = "Fix", Body = "Sub Fix\r\n    MsgBox Properties(\"Table\")\r\nEnd Sub", FilePath = library };
            added.Properties.Add(new ScriptProperty { Name = "Table", Value = "File" });
            handler.SelectedScript = new ScriptInfo();
            handler.SelectedScript.Copy(added);
            handler.SaveScript(handler.SelectedScript);
            // LoadScripts is called after every save so that Scripts reflects the files rather
            // than the objects just edited.
            handler.LoadScripts();

            // A second one added while the first is selected overwrites the selection's copy only.
            handler.SelectedScript = handler.Scripts[0];
            handler.SelectedScript.Copy(new ScriptInfo { Name = "Other", SubName = "Other", FilePath = library });
            handler.SaveScript(handler.SelectedScript);
            handler.LoadScripts();

            Assert.Equal(new[] { "Fix", "Other" }, handler.Scripts.Select(script => script.Name));
            ScriptInfo read = handler.Scripts[0];
            Assert.Equal(added.Body, read.Body);
            Assert.Equal("Fix", read.SubName);
            Assert.Equal(library, read.FilePath);
            Assert.False(read.IsReadOnly);
            Assert.Equal("Table=File", string.Join(";", read.Properties.Select(property => property.Name + "=" + property.Value)));
            // The second scriptlet was saved without a body, and its body reads back as null.
            Assert.Null(handler.Scripts[1].Body);

            // Edited: a rename replaces the entry in place; a new path moves it to that library.
            var edited = new ScriptInfo();
            edited.Copy(read);
            edited.Name = "Fixed";
            // The rename is made on a separate copy, which is copied back onto the loaded
            // scriptlet before saving.
            read.Copy(edited);
            handler.SaveScript(read);
            handler.LoadScripts();
            Assert.Equal(new[] { "Fixed", "Other" }, handler.Scripts.Select(script => script.Name));

            handler.Scripts[0].FilePath = Path.Combine(folder, "more.xml");
            handler.SaveScript(handler.Scripts[0]);
            handler.LoadScripts();
            // After the move, defaultLib.xml is listed first, so Fixed now follows Other.
            Assert.Equal(new[] { "Other@defaultLib.xml", "Fixed@more.xml" }, handler.Scripts.Select(script => script.Name + "@" + Path.GetFileName(script.FilePath)));

            // Scripts[1] is Fixed in more.xml; deleting it leaves only Other.
            handler.DeleteScript(handler.Scripts[1]);
            handler.LoadScripts();
            Assert.Equal("Other", Assert.Single(handler.Scripts).Name);
        }

        [Fact]
        public void SkipsAndReportsLibrariesThatBreakTheSchema()
        {
            string folder = TestPackage.NewFolder();
            File.WriteAllText(Path.Combine(folder, "good.xml"), "<scriptlets readonly=\"true\"><scriptlet name=\"Good\" subname=\"Good\"><body>Sub Good\nEnd Sub</body></scriptlet></scriptlets>");
            File.WriteAllText(Path.Combine(folder, "nosub.xml"), "<scriptlets><scriptlet name=\"Bad\"><body>Sub Bad\nEnd Sub</body></scriptlet></scriptlets>");
            File.WriteAllText(Path.Combine(folder, "unclosed.xml"), "<scriptlets><scriptlet name=\"Broken\" subname=\"Broken\">");
            // Messages is static and shared across tests, so it is cleared before the messages are
            // counted.
            ScriptsHandler.Messages.Clear();

            // The constructor reads the folder itself, without a LoadScripts call.
            var handler = new ScriptsHandler(folder, Xsd);

            ScriptInfo good = Assert.Single(handler.Scripts);
            Assert.Equal("Good", good.Name);
            Assert.True(good.IsReadOnly);
            Assert.True(ScriptsHandler.HasScriptErrors);
            // Each rejected library adds one message that starts with its file name and a colon:
            // nosub.xml lacks subname, and unclosed.xml is not well-formed XML.
            Assert.Equal(new[] { "nosub.xml", "unclosed.xml" }, ScriptsHandler.Messages.Select(message => message.Text.Split(':')[0]));
        }

        [Fact]
        public void RunsTheSelectedScriptletOnThePackageThroughTheScriptHost()
        {
            Msi msi = TestPackage.Open(TestPackage.Copy());
            var handler = new ScriptsHandler(TestPackage.NewFolder(), Xsd);
            handler.SelectedScript = new ScriptInfo { Name = "Fix", SubName = "Fix", Body = "Sub Fix\r\nEnd Sub" };
            int done = 0;
            msi.ActiveScriptingDone += () => done++;
            string folder = TestPackage.NewFolder();
            // The host runs msibuild on its third argument, the package copy, and sets
            // SAMPLEPROPERTY to Scripted.
            File.WriteAllText(Path.Combine(folder, "host"), "#!/bin/sh\nmsibuild \"$3\" -q \"UPDATE Property SET Value = 'Scripted' WHERE Property = 'SAMPLEPROPERTY'\"\n");
            TestPackage.Run("chmod", "+x host", folder);
            try
            {
                // A host that changes the package copy: the change comes back as a transform.
                ScriptsHandler.ScriptHostPath = Path.Combine(folder, "host");
                Assert.True(msi.Scripts(handler));
                Assert.Equal("Scripted", msi.Tables["Property"].Rows.GetByKeys("SAMPLEPROPERTY")["Value"]);
                // The change is recorded as a single TransformOperation flagged IsASOperation, and
                // undoing it brings back Sample value.
                Assert.True(Assert.IsType<TransformOperation>(msi.UndoRedoHistory.Operations.Single()).IsASOperation);
                msi.UndoRedoHistory.Undo();
                Assert.Equal("Sample value", msi.Tables["Property"].Rows.GetByKeys("SAMPLEPROPERTY")["Value"]);

                // A host that fails is a script error; one that cannot start is a critical error.
                ScriptsHandler.ScriptHostPath = "false";
                Assert.False(msi.Scripts(handler));
                Assert.True(ScriptsHandler.HasScriptErrors);
                ScriptsHandler.ScriptHostPath = Path.Combine(TestPackage.NewFolder(), "cscript");
                Assert.Null(msi.Scripts(handler));
                // ActiveScriptingDone fires once for each of the three calls, whether the call
                // succeeds, fails or cannot start the host.
                Assert.Equal(3, done);
            }
            finally
            {
                // Restoring the static path keeps the test hosts from leaking into other tests.
                ScriptsHandler.ScriptHostPath = "cscript";
            }
        }

        [Fact]
        public void EditsTheBodyInTheChosenEditor()
        {
            string folder = TestPackage.NewFolder();
            string editor = Path.Combine(folder, "editor");
            // The editor appends End Sub to the file named by its first argument, and EditBody
            // must take the file's new text back into Body.
            File.WriteAllText(editor, "#!/bin/sh\nprintf 'End Sub' >> \"$1\"\n");
            TestPackage.Run("chmod", "+x editor", folder);
            var script = new ScriptInfo { Body = "Sub Fix\r\n" };

            new ScriptEditing(script) { ExecApplicationPath = editor }.EditBody();

            Assert.Equal("Sub Fix\r\nEnd Sub", script.Body);
        }
    }
}
