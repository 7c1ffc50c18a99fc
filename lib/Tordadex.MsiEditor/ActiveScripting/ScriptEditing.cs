using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Tordadex.MsiEditor.ActiveScripting
{
    /// <summary>
    /// Edits a scriptlet's body in an external editor program.
    /// </summary>
    public class ScriptEditing
    {
        private readonly ScriptInfo script;

        public ScriptEditing(ScriptInfo script)
        {
            this.script = script;
            this.Editors = new Dictionary<string, string>
            {
                { "notepad.exe", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "notepad.exe") },
            };
        }

        /// <summary>
        /// Gets the known editors: file name to full path.
        /// </summary>
        public Dictionary<string, string> Editors { get; private set; }

        /// <summary>
        /// Gets or sets the editor program that <see cref="EditBody"/> starts.
        /// </summary>
        public string ExecApplicationPath { get; set; }

        /// <summary>
        /// Writes the body to a temporary .vbs file, opens it in <see cref="ExecApplicationPath"/>,
        /// waits until the editor exits and reads the file back into the body.
        /// </summary>
        public void EditBody()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".vbs");
            File.WriteAllText(path, this.script.Body ?? string.Empty, Encoding.UTF8);
            try
            {
                var start = new ProcessStartInfo(this.ExecApplicationPath, "\"" + path + "\"") { UseShellExecute = false };
                using (Process editor = Process.Start(start))
                {
                    editor.WaitForExit();
                }

                this.script.Body = File.ReadAllText(path);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
