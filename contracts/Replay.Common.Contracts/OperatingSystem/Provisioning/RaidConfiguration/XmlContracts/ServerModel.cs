/*
 * XML contract for one appliance model, with a Name attribute and its list of enclosure models.
 */
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace Replay.Common.Contracts.OperatingSystem.Provisioning.RaidConfiguration.XmlContracts
{
    /// <summary>
    /// An appliance model (e.g. DL4000) and its enclosures.
    /// </summary>
    public class ServerModel
    {
        public ServerModel()
        {
            Enclosures = new Collection<EnclosureModel>();
        }

        [XmlAttribute("Name")]
        public string Name { get; set; }

        /// <summary>
        /// This is get-only, so XmlSerializer adds deserialized enclosures to the list the
        /// constructor creates; without that assignment there would be no list to fill.
        /// </summary>
        [XmlArray("Enclosures")]
        [XmlArrayItem("Enclosure")]
        public Collection<EnclosureModel> Enclosures { get; }
    }
}
