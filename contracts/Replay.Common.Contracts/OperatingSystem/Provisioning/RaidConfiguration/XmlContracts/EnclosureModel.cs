using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace Replay.Common.Contracts.OperatingSystem.Provisioning.RaidConfiguration.XmlContracts
{
    /// <summary>
    /// An enclosure of an appliance model, named as the controller reports it, and its disk groups.
    /// </summary>
    public class EnclosureModel
    {
        public EnclosureModel()
        {
            DiskGroups = new Collection<DiskGroup>();
        }

        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlArray("DiskGroups")]
        [XmlArrayItem("DiskGroup")]
        public Collection<DiskGroup> DiskGroups { get; }
    }
}
