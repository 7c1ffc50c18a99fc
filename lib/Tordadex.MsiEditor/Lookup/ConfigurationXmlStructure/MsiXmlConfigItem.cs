using System.Xml.Serialization;

namespace Tordadex.MsiEditor.Lookup.ConfigurationXmlStructure
{
    /// <summary>
    /// A constant of formatted text offered by the configuration, such as "[~]".
    /// </summary>
    public class MsiXmlConfigItem
    {
        [XmlAttribute("Value")]
        public string Value { get; set; }

        [XmlAttribute("Description")]
        public string Description { get; set; }
    }
}
