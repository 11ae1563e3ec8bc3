using System.Xml.Serialization;

namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// The XML description WIMGetImageInformation gives of one image: &lt;IMAGE INDEX="1"&gt;
    /// with its name, description and size.
    /// </summary>
    [XmlRoot("IMAGE")]
    public class WimMetadata
    {
        [XmlAttribute("INDEX")]
        public int Index { get; set; }

        [XmlElement("NAME")]
        public string Name { get; set; }

        [XmlElement("DESCRIPTION")]
        public string Description { get; set; }

        [XmlElement("TOTALBYTES")]
        public ulong TotalBytes { get; set; }
    }
}
