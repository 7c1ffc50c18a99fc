using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Tordadex.MsiEditor.Helpers;
using Tordadex.MsiEditor.Lookup;

namespace Tordadex.MsiEditor.FileOperations
{
    /// <summary>
    /// A file chosen in the Add Files window. A file whose name the directory has already in the
    /// package replaces that file (<see cref="ExistingRow"/>); any other gets a new File row in
    /// its component: a new one (<see cref="Component"/>) or one of the package
    /// (<see cref="ComponentName"/>). Shortcut (.lnk) files are ignored as files: they become
    /// Shortcut rows.
    /// </summary>
    public class FileInfoContainer : BaseInfoContainer
    {
        /// <summary>
        /// The file keys handed out since the last <see cref="ShortNamesHelper.ResetShortFileNamesCounter"/>.
        /// </summary>
        private static readonly HashSet<string> HandedOutKeys = new HashSet<string>();

        private string componentName;
        private string directoryKey;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileInfoContainer"/> class for the file
        /// <paramref name="sourcePath"/> added to <paramref name="directoryInfo"/>;
        /// <paramref name="files"/> are the files chosen with it.
        /// </summary>
        public FileInfoContainer(string sourcePath, DirectoryInfoContainer directoryInfo, Msi msi, List<FileInfoContainer> files)
        {
            this.SourcePath = sourcePath;
            this.DirectoryInfo = directoryInfo;
            this.IsIgnored = this.IsLnk;
            MsiTable fileTable = msi.Tables["File"];
            MsiTable componentTable = msi.Tables["Component"];
            if (fileTable != null && componentTable != null)
            {
                this.ExistingRow = fileTable.Rows.FirstOrDefault(row =>
                {
                    MsiRow component = row.RowState == MsiRowState.Deleted ? null : componentTable.Rows.GetByKeys(row["Component_"] as string);
                    return component != null && (string)component["Directory_"] == directoryInfo.KeyName
                        && string.Equals(new MsiPath(row["FileName"] as string).LongName, this.Name, StringComparison.OrdinalIgnoreCase);
                });
            }

            if (this.ExistingRow != null)
            {
                this.KeyName = (string)this.ExistingRow["File"];
                return;
            }

            lock (HandedOutKeys)
            {
                this.KeyName = UniqueKey(this.Name, key => HandedOutKeys.Contains(key) || (fileTable != null && fileTable.Rows.GetByKeys(key) != null) || files.Any(file => file.KeyName == key));
                HandedOutKeys.Add(this.KeyName);
            }
        }

        /// <summary>
        /// Gets the full path of the file on this computer.
        /// </summary>
        public string SourcePath { get; private set; }

        /// <summary>
        /// Gets the file's name.
        /// </summary>
        public string Name
        {
            get { return Path.GetFileName(this.SourcePath); }
        }

        public bool IsIni
        {
            get { return string.Equals(Path.GetExtension(this.SourcePath), ".ini", StringComparison.OrdinalIgnoreCase); }
        }

        public bool IsLnk
        {
            get { return string.Equals(Path.GetExtension(this.SourcePath), ".lnk", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Gets or sets whether the file gets no File row (a shortcut, or an INI file that goes to
        /// the IniFile table only).
        /// </summary>
        public bool IsIgnored { get; set; }

        /// <summary>
        /// Gets or sets the target shown for the file in the window.
        /// </summary>
        public string TargetPath { get; set; }

        public DirectoryInfoContainer DirectoryInfo { get; set; }

        /// <summary>
        /// Gets or sets the directory the file is written to; the key of <see cref="DirectoryInfo"/>
        /// unless set.
        /// </summary>
        public string DirectoryKey
        {
            get { return this.directoryKey ?? (this.DirectoryInfo == null ? null : this.DirectoryInfo.KeyName); }
            set { this.directoryKey = value; }
        }

        /// <summary>
        /// Gets or sets the component the file goes into, with '*' when it is new. Setting it moves
        /// the file into the matching new component of <see cref="ComponentInfos"/>, if any.
        /// </summary>
        public string ComponentName
        {
            get
            {
                return this.componentName;
            }

            set
            {
                this.componentName = value;
                this.UpdateComponents();
            }
        }

        /// <summary>
        /// Gets the new component the file is in, or null when it goes into a component of the
        /// package.
        /// </summary>
        public ComponentInfoContainer Component { get; private set; }

        /// <summary>
        /// Gets or sets the new components of the window.
        /// </summary>
        public List<ComponentInfoContainer> ComponentInfos { get; set; }

        /// <summary>
        /// Gets or sets the components listed for the file in the window.
        /// </summary>
        public ObservableCollection<SpecialLookupCollectionItem> Components { get; set; }

        /// <summary>
        /// Gets or sets whether <see cref="ComponentName"/> is a component of the package.
        /// </summary>
        public bool IsExisting { get; set; }

        /// <summary>
        /// Gets or sets whether the file is read as an INI file whose entries may go to the
        /// IniFile table.
        /// </summary>
        public bool CanBeParsedAsIni { get; set; }

        /// <summary>
        /// Gets or sets the component the file had before it went to the IniFile table.
        /// </summary>
        public ComponentInfoContainer SwitchComponent { get; set; }

        /// <summary>
        /// Gets the File row of the package that the file replaces, or null.
        /// </summary>
        internal MsiRow ExistingRow { get; private set; }

        /// <summary>
        /// Puts the file into the new component of <see cref="ComponentInfos"/> that
        /// <see cref="ComponentName"/> names, or into none when it names a component of the package.
        /// </summary>
        public void UpdateComponents()
        {
            if (this.ComponentInfos != null)
            {
                string name = Normalize(this.componentName);
                this.Join(name == null ? null : this.ComponentInfos.FirstOrDefault(component => component.KeyName == name));
            }
        }

        /// <summary>
        /// Forgets the file keys handed out.
        /// </summary>
        internal static void ForgetKeys()
        {
            lock (HandedOutKeys)
            {
                HandedOutKeys.Clear();
            }
        }

        /// <summary>
        /// Puts the file into the new component <paramref name="component"/> (none when null).
        /// </summary>
        internal void Join(ComponentInfoContainer component)
        {
            if (this.Component == component)
            {
                return;
            }

            if (this.Component != null)
            {
                this.Component.Files.Remove(this);
            }

            if (component != null)
            {
                component.Files.Add(this);
                this.componentName = "*" + component.KeyName;
            }

            this.Component = component;
        }
    }
}
