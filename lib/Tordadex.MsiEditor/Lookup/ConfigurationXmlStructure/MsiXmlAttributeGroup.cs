using System.Collections.Generic;
using System.Xml.Serialization;

namespace Tordadex.MsiEditor.Lookup.ConfigurationXmlStructure
{
    /// <summary>
    /// Values of a bit-flag column that belong together: "Exclusive" when one of them is chosen,
    /// "Flags" when each is set on its own.
    /// </summary>
    public class MsiXmlAttributeGroup
    {
        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlAttribute("Type")]
        public string Type { get; set; }

        [XmlElement("Attribute")]
        public List<MsiXmlAttribute> Attributes { get; set; }
    }
}
