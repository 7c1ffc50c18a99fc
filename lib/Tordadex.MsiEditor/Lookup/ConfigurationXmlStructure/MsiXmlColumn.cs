using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Tordadex.MsiEditor.Lookup.ConfigurationXmlStructure
{
    /// <summary>
    /// A column of a standard table as the lookup configuration describes it: its kind, the tables
    /// it refers to, its bit groups, the special list its editor offers.
    /// </summary>
    public class MsiXmlColumn
    {
        [XmlAttribute("Table")]
        public string Table { get; set; }

        [XmlAttribute("Name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the kind as written in the file (a name of <see cref="MsiXmlColumnType"/>).
        /// </summary>
        [XmlAttribute("Type")]
        public string TypeName { get; set; }

        [XmlIgnore]
        public MsiXmlColumnType ColumnType
        {
            get { return string.IsNullOrEmpty(this.TypeName) ? MsiXmlColumnType.None : (MsiXmlColumnType)Enum.Parse(typeof(MsiXmlColumnType), this.TypeName); }
        }

        [XmlAttribute("SpecialLookupType")]
        public SpecialLookupType SpecialLookupType { get; set; }

        /// <summary>
        /// Gets or sets the tables whose keys the column holds, or null.
        /// </summary>
        [XmlElement("Reference")]
        public List<MsiXmlReference> References { get; set; }

        /// <summary>
        /// Gets or sets the bit groups of a bit-flag column, or null.
        /// </summary>
        [XmlElement("AttributeGroup")]
        public List<MsiXmlAttributeGroup> AttributeGroups { get; set; }

        /// <summary>
        /// Whether the column holds keys of <paramref name="tableName"/>.
        /// </summary>
        internal bool RefersTo(string tableName)
        {
            return this.References != null && this.References.Any(reference => reference.Table == tableName);
        }
    }
}
