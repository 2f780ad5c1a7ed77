/*
 * Describes an update package read from or written to XML: a WebPackage root element with Version,
 * SHA2, MD5 and Address child elements and a timestamp attribute, all held as strings.
 */
using System.Xml.Serialization;

namespace Connect2.Update
{
    [XmlRoot("WebPackage")]
    public class WebPackage
    {
        [XmlElement("Version")]
        public string Version { get; set; }
        [XmlElement("SHA2")]
        public string SHA2 { get; set; }
        [XmlElement("MD5")]
        public string MD5 { get; set; }
        [XmlElement("Address")]
        public string Address { get; set; }
        [XmlAttribute("timestamp")]
        public string Timestamp { get; set; }
    }
}
