using System.Xml.Serialization;

namespace Tordadex.MsiEditor.Lookup.LookupMaps
{
    /// <summary>
    /// A standard folder of the lookup configuration (ProgramFilesFolder, ...): the Directory row
    /// it needs, with its parent and DefaultDir.
    /// </summary>
    public class RootDirectory
    {
        [XmlAttribute("Id")]
        public string DirecotryId { get; set; }

        [XmlAttribute("Parent")]
        public string DirectoryParent { get; set; }

        [XmlAttribute("DefaultDir")]
        public string DefaultDir { get; set; }

        /// <summary>
        /// Gets whether the package whose directories were read last has this folder.
        /// </summary>
        [XmlIgnore]
        public bool IsExistInCurrentMsi { get; internal set; }
    }
}
