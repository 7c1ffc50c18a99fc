using System.Collections.Generic;
using Tordadex.MsiEditor.FileOperations.Shortcuts;

namespace Tordadex.MsiEditor.FileOperations
{
    /// <summary>
    /// Everything the Add Files window collected, handed to
    /// <see cref="UndoRedo.BuildOperations"/> to become rows of the package.
    /// </summary>
    public class InfoContainer : BaseInfoContainer
    {
        /// <summary>
        /// Gets or sets the new components, with their files.
        /// </summary>
        public List<ComponentInfoContainer> Components { get; set; }

        /// <summary>
        /// Gets or sets the new folders, parents before their subfolders.
        /// </summary>
        public List<DirectoryInfoContainer> Directories { get; set; }

        /// <summary>
        /// Gets or sets the files that go into components of the package, among them the files
        /// that replace files of the package (<see cref="ExistingFiles"/>).
        /// </summary>
        public List<FileInfoContainer> Files { get; set; }

        /// <summary>
        /// Gets or sets the files that replace files of the package.
        /// </summary>
        public List<FileInfoContainer> ExistingFiles { get; set; }

        /// <summary>
        /// Gets or sets the directory the files were added to (where the shortcuts go).
        /// </summary>
        public string Directory { get; set; }

        /// <summary>
        /// Gets or sets the feature the new components join.
        /// </summary>
        public string Feature { get; set; }

        /// <summary>
        /// Gets or sets the INI files whose entries become IniFile rows.
        /// </summary>
        public List<IniFile> IniFiles { get; set; }

        /// <summary>
        /// Gets or sets the shortcut files that become Shortcut rows.
        /// </summary>
        public List<ShellLink> Shortcuts { get; set; }

        /// <summary>
        /// Gets or sets whether the files are compressed (into a cabinet).
        /// </summary>
        public bool IsCompressed { get; set; }

        /// <summary>
        /// Gets or sets whether the files go into a new cabinet embedded in the package; else the
        /// medium of <see cref="SelectedDiskId"/> is made to reach them (its LastSequence; a cabinet
        /// file outside the package is not rewritten).
        /// </summary>
        public bool IsNewCabRequired { get; set; }

        /// <summary>
        /// Gets or sets whether no file is added, so that the media stay as they are.
        /// </summary>
        public bool IsCabIgnored { get; set; }

        /// <summary>
        /// Gets or sets the Cabinet of the chosen Media row.
        /// </summary>
        public string SelectedCabName { get; set; }

        /// <summary>
        /// Gets or sets the DiskId of the chosen Media row (the one with the highest LastSequence),
        /// or empty.
        /// </summary>
        public string SelectedDiskId { get; set; }
    }
}
