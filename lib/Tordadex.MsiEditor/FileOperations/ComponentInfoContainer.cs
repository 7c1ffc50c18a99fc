using System;
using System.Collections.Generic;

namespace Tordadex.MsiEditor.FileOperations
{
    /// <summary>
    /// A component new to the package that added files go into: its Component row, its
    /// FeatureComponents row and, for a component kept by a registry value
    /// (<see cref="DummyKeyPath"/>), that Registry row.
    /// </summary>
    public class ComponentInfoContainer : BaseInfoContainer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ComponentInfoContainer"/> class, installed to
        /// <paramref name="directoryInfo"/>, for the package <paramref name="msi"/>.
        /// </summary>
        public ComponentInfoContainer(DirectoryInfoContainer directoryInfo, Msi msi)
        {
            this.DirectoryInfo = directoryInfo;
            this.Files = new List<FileInfoContainer>();
        }

        /// <summary>
        /// Gets or sets the directory the component is installed to (its Directory_).
        /// </summary>
        public DirectoryInfoContainer DirectoryInfo { get; set; }

        /// <summary>
        /// Gets the files in the component.
        /// </summary>
        public List<FileInfoContainer> Files { get; private set; }

        /// <summary>
        /// Gets or sets the KeyPath: a file key, the Registry key of <see cref="DummyKeyPath"/>, or
        /// empty for the component's first file.
        /// </summary>
        public string KeyPath { get; set; }

        /// <summary>
        /// Gets or sets the Attributes of the Component row (the registry key path bit is added
        /// for a <see cref="DummyKeyPath"/>).
        /// </summary>
        public int Attribute { get; set; }

        /// <summary>
        /// Gets or sets the feature the component was made for.
        /// </summary>
        public string Feature { get; set; }

        /// <summary>
        /// Gets or sets the ComponentId.
        /// </summary>
        public Guid GUID { get; set; }

        /// <summary>
        /// Gets or sets whether the component is added even without files (it holds INI entries or
        /// shortcuts).
        /// </summary>
        public bool IsRequired { get; set; }

        /// <summary>
        /// Gets or sets the Registry row (its values by column) that is the component's key path,
        /// or null.
        /// </summary>
        public Dictionary<string, object> DummyKeyPath { get; set; }
    }
}
