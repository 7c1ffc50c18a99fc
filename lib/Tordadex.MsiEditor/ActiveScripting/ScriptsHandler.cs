using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Tordadex.Common.Logging;

namespace Tordadex.MsiEditor.ActiveScripting
{
    /// <summary>
    /// The scriptlets of the libraries in a folder: XML files checked against the XSD, each holding
    /// <c>&lt;scriptlets readonly="…"&gt;</c> with <c>&lt;scriptlet name="…" subname="…"&gt;</c>
    /// entries of <c>&lt;property name="…" value="…"/&gt;</c> and a <c>&lt;body&gt;</c>.
    /// Loads, saves and deletes them, and runs the selected one (<see cref="Run"/>).
    /// </summary>
    public class ScriptsHandler
    {
        internal const string ErrorTitle = "Error";
        internal const string InformationTitle = "Information";

        /// <summary>
        /// The UI dispatcher: messages reported from another thread are added through it.
        /// </summary>
        public Dispatcher mainOne;

        private readonly string folder;
        private readonly XmlSchemaSet schemas = new XmlSchemaSet();

        static ScriptsHandler()
        {
            Messages = new ObservableCollection<ScriptMessage>();
            ScriptHostPath = "cscript";
        }

        /// <summary>
        /// Reads the libraries in <paramref name="folder"/>, checked against the XSD at
        /// <paramref name="xsdPath"/>.
        /// </summary>
        public ScriptsHandler(string folder, string xsdPath)
        {
            this.folder = folder;
            this.schemas.Add(null, xsdPath);
            this.Scripts = new ObservableCollection<ScriptInfo>();
            this.LoadScripts();
        }

        /// <summary>
        /// Gets the messages of the last load or run, shared by all handlers.
        /// </summary>
        public static ObservableCollection<ScriptMessage> Messages { get; private set; }

        /// <summary>
        /// Gets whether the last load found a broken library, or the last run reported errors.
        /// </summary>
        public static bool HasScriptErrors { get; internal set; }

        /// <summary>
        /// Gets or sets the Windows Script Host console program a run starts (found on PATH).
        /// </summary>
        internal static string ScriptHostPath { get; set; }

        public ObservableCollection<ScriptInfo> Scripts { get; private set; }

        public ScriptInfo SelectedScript { get; set; }

        /// <summary>
        /// Refills <see cref="Scripts"/> from the libraries. A library that is not well-formed or
        /// breaks the XSD is reported in <see cref="Messages"/> and skipped.
        /// </summary>
        public void LoadScripts()
        {
            this.Scripts.Clear();
            HasScriptErrors = false;
            if (!Directory.Exists(this.folder))
            {
                return;
            }

            var settings = new XmlReaderSettings { ValidationType = ValidationType.Schema, Schemas = this.schemas };
            foreach (string file in Directory.GetFiles(this.folder, "*.xml").OrderBy(file => file, StringComparer.OrdinalIgnoreCase))
            {
                XDocument library;
                try
                {
                    using (XmlReader reader = XmlReader.Create(file, settings))
                    {
                        library = XDocument.Load(reader);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(LogLevel.Warning, ex, "The scriptlet library '{0}' is not valid", file);
                    HasScriptErrors = true;
                    this.AddMessage(new ScriptMessage(ErrorTitle, string.Format("{0}: {1}", Path.GetFileName(file), ex.Message)));
                    continue;
                }

                bool isReadOnly = (bool?)library.Root.Attribute("readonly") ?? false;
                foreach (XElement entry in library.Root.Elements("scriptlet"))
                {
                    var script = new ScriptInfo
                    {
                        Name = (string)entry.Attribute("name"),
                        SubName = (string)entry.Attribute("subname"),
                        Body = (string)entry.Element("body"),
                        FilePath = file,
                        IsReadOnly = isReadOnly,
                    };
                    script.StoredName = script.Name;
                    script.StoredFilePath = file;
                    foreach (XElement property in entry.Elements("property"))
                    {
                        script.Properties.Add(new ScriptProperty { Name = (string)property.Attribute("name"), Value = (string)property.Attribute("value") });
                    }

                    this.Scripts.Add(script);
                }
            }
        }

        /// <summary>
        /// Writes <paramref name="script"/> into its library, creating the file when needed. An
        /// edited scriptlet replaces its stored entry (and leaves its old library when its path
        /// changed); a new one is added at the end.
        /// </summary>
        public void SaveScript(ScriptInfo script)
        {
            bool sameLibrary = string.Equals(script.StoredFilePath, script.FilePath, StringComparison.OrdinalIgnoreCase);
            if (script.StoredName != null && !sameLibrary)
            {
                XDocument old = XDocument.Load(script.StoredFilePath);
                RemoveEntry(old, script.StoredName);
                WriteLibrary(old, script.StoredFilePath);
            }

            XDocument library = File.Exists(script.FilePath) ? XDocument.Load(script.FilePath) : new XDocument(new XElement("scriptlets"));
            var element = new XElement(
                "scriptlet",
                new XAttribute("name", script.Name),
                new XAttribute("subname", script.SubName),
                script.Properties.Select(property => new XElement("property", new XAttribute("name", property.Name ?? string.Empty), new XAttribute("value", property.Value ?? string.Empty))),
                script.Body == null ? null : new XElement("body", script.Body));
            XElement existing = FindEntry(library, sameLibrary && script.StoredName != null ? script.StoredName : script.Name);
            if (existing != null)
            {
                existing.ReplaceWith(element);
            }
            else
            {
                library.Root.Add(element);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(script.FilePath)));
            WriteLibrary(library, script.FilePath);
            script.StoredName = script.Name;
            script.StoredFilePath = script.FilePath;
        }

        /// <summary>
        /// Removes <paramref name="script"/> from its library file.
        /// </summary>
        public void DeleteScript(ScriptInfo script)
        {
            XDocument library = XDocument.Load(script.FilePath);
            RemoveEntry(library, script.Name);
            WriteLibrary(library, script.FilePath);
        }

        /// <summary>
        /// Runs <see cref="SelectedScript"/> against the package at <paramref name="packageCopyPath"/>
        /// (see <see cref="ScriptRunner"/>): null when the script host cannot start, true when the
        /// script ran without errors, false when it reported errors.
        /// </summary>
        internal bool? Run(string packageCopyPath)
        {
            return ScriptRunner.Run(this, this.SelectedScript, packageCopyPath);
        }

        /// <summary>
        /// Adds a message, through <see cref="mainOne"/> when called from another thread.
        /// </summary>
        internal void AddMessage(ScriptMessage message)
        {
            if (this.mainOne == null || this.mainOne.CheckAccess())
            {
                Messages.Add(message);
            }
            else
            {
                this.mainOne.BeginInvoke(DispatcherPriority.Normal, new Action(() => Messages.Add(message)));
            }
        }

        private static XElement FindEntry(XDocument library, string name)
        {
            return library.Root.Elements("scriptlet").FirstOrDefault(entry => (string)entry.Attribute("name") == name);
        }

        private static void RemoveEntry(XDocument library, string name)
        {
            XElement entry = FindEntry(library, name);
            if (entry != null)
            {
                entry.Remove();
            }
        }

        private static void WriteLibrary(XDocument library, string path)
        {
            // Entitized line breaks keep a body's "\r\n" when the library is read back.
            var settings = new XmlWriterSettings { Indent = true, NewLineHandling = NewLineHandling.Entitize };
            using (XmlWriter writer = XmlWriter.Create(path, settings))
            {
                library.Save(writer);
            }
        }
    }
}
