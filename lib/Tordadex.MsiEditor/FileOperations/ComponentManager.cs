using System;
using System.Collections.Generic;
using System.Linq;

namespace Tordadex.MsiEditor.FileOperations
{
    /// <summary>
    /// Sorts the files chosen for one folder: a file that replaces one of the package stays in
    /// that file's component (<see cref="ExistingFiles"/>); every other file gets a new component
    /// of its own, kept by the file (<see cref="Components"/>).
    /// </summary>
    public class ComponentManager
    {
        private readonly DirectoryInfoContainer directoryInfo;
        private readonly Msi msi;
        private readonly List<ComponentInfoContainer> collected;

        /// <summary>
        /// Initializes a new instance of the <see cref="ComponentManager"/> class for files added to
        /// <paramref name="directoryInfo"/>; <paramref name="components"/> are the new components
        /// collected so far, whose keys the new ones do not take.
        /// </summary>
        public ComponentManager(DirectoryInfoContainer directoryInfo, Msi msi, List<ComponentInfoContainer> components)
        {
            this.directoryInfo = directoryInfo;
            this.msi = msi;
            this.collected = components;
            this.Components = new List<ComponentInfoContainer>();
            this.ExistingFiles = new List<FileInfoContainer>();
        }

        /// <summary>
        /// Gets or sets the feature the new components are made for.
        /// </summary>
        public string FeatureName { get; set; }

        /// <summary>
        /// Gets the components made by <see cref="SetFiles"/>.
        /// </summary>
        public List<ComponentInfoContainer> Components { get; private set; }

        /// <summary>
        /// Gets the files that replace files of the package.
        /// </summary>
        public List<FileInfoContainer> ExistingFiles { get; private set; }

        /// <summary>
        /// Gives each of <paramref name="files"/> its component.
        /// </summary>
        public void SetFiles(List<FileInfoContainer> files)
        {
            MsiTable componentTable = this.msi.Tables["Component"];
            foreach (FileInfoContainer file in files)
            {
                if (file.ExistingRow != null)
                {
                    this.ExistingFiles.Add(file);
                    file.IsExisting = true;
                    file.ComponentName = (string)file.ExistingRow["Component_"];
                    continue;
                }

                var component = new ComponentInfoContainer(this.directoryInfo, this.msi)
                {
                    KeyName = BaseInfoContainer.UniqueKey(file.KeyName, key => (componentTable != null && componentTable.Rows.GetByKeys(key) != null) || this.collected.Concat(this.Components).Any(item => item.KeyName == key)),
                    KeyPath = file.KeyName,
                    Feature = this.FeatureName,
                    GUID = Guid.NewGuid(),
                };
                this.Components.Add(component);
                file.IsExisting = false;
                file.Join(component);
            }
        }
    }
}
