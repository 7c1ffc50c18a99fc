using System.Xml.Serialization;

namespace Tordadex.MsiEditor.Lookup.ConfigurationXmlStructure
{
    /// <summary>
    /// A table whose key a configured column holds.
    /// </summary>
    public class MsiXmlReference
    {
        [XmlAttribute("Table")]
        public string Table { get; set; }
    }
}
