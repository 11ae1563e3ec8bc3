using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace Replay.Common.Contracts.OperatingSystem.Provisioning.RaidConfiguration.XmlContracts
{
    /// <summary>
    /// Root of the appliance model file: the server models.
    /// </summary>
    [XmlRoot("BmrProvisioning")]
    public class BmrProvisioning
    {
        public BmrProvisioning()
        {
            ServerModels = new Collection<ServerModel>();
        }

        [XmlArray("ServerModels")]
        [XmlArrayItem("ServerModel")]
        public Collection<ServerModel> ServerModels { get; }
    }
}
