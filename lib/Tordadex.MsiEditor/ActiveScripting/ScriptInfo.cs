using System.Collections.ObjectModel;
using System.Linq;

namespace Tordadex.MsiEditor.ActiveScripting
{
    /// <summary>
    /// A scriptlet: a VBScript body holding the Sub <see cref="SubName"/>, its properties, and the
    /// library file it is stored in.
    /// </summary>
    public class ScriptInfo
    {
        public ScriptInfo()
        {
            this.Properties = new ObservableCollection<ScriptProperty>();
        }

        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the name of the Sub in <see cref="Body"/> that a run calls.
        /// </summary>
        public string SubName { get; set; }

        /// <summary>
        /// Gets or sets the VBScript text, or null when the scriptlet has none yet.
        /// </summary>
        public string Body { get; set; }

        /// <summary>
        /// Gets or sets the library file the scriptlet is saved to.
        /// </summary>
        public string FilePath { get; set; }

        public ObservableCollection<ScriptProperty> Properties { get; set; }

        /// <summary>
        /// Gets whether the scriptlet's library is marked read-only.
        /// </summary>
        public bool IsReadOnly { get; internal set; }

        /// <summary>
        /// Gets or sets the name under which the scriptlet is stored in <see cref="StoredFilePath"/>,
        /// or null when it is not stored yet. Saving an edited scriptlet replaces that entry.
        /// </summary>
        internal string StoredName { get; set; }

        internal string StoredFilePath { get; set; }

        /// <summary>
        /// Makes this scriptlet a copy of <paramref name="source"/>, with copies of its properties.
        /// </summary>
        public void Copy(ScriptInfo source)
        {
            this.Name = source.Name;
            this.SubName = source.SubName;
            this.Body = source.Body;
            this.FilePath = source.FilePath;
            this.IsReadOnly = source.IsReadOnly;
            this.StoredName = source.StoredName;
            this.StoredFilePath = source.StoredFilePath;
            this.Properties = new ObservableCollection<ScriptProperty>(
                source.Properties.Select(property => new ScriptProperty { Name = property.Name, Value = property.Value }));
        }
    }
}
