using System.Xml.Serialization;

namespace Replay.Common.Contracts.OperatingSystem.Provisioning.RaidConfiguration.XmlContracts
{
    /// <summary>
    /// A disk group of an enclosure (e.g. "C"), and the label its virtual disks are named after.
    /// </summary>
    public class DiskGroup
    {
        [XmlAttribute("DiskGroupType")]
        public string DiskGroupType { get; set; }

        [XmlAttribute("Label")]
        public string Label { get; set; }
    }
}
