using System.Xml.Serialization;

namespace Tordadex.MsiEditor.Lookup.ConfigurationXmlStructure
{
    /// <summary>
    /// One documented value of a bit-flag column.
    /// </summary>
    public class MsiXmlAttribute
    {
        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlAttribute("Value")]
        public int Value { get; set; }

        [XmlAttribute("Description")]
        public string Description { get; set; }
    }
}
