/*
 * Plain data holder for one device's settings: a numeric resource type plus string fields for
 * path, subtype, connection, name, address, instance id and parent, with no behaviour.
 */
namespace Replay.Common.Implementation.Virtualization.HyperV
{
    public class ManagementDevice
    {
        public string Path { get; set; }

        public ushort ResourceType { get; set; }

        public string ResourceSubtype { get; set; }

        public string Connection { get; set; }

        public string ElementName { get; set; }

        public string Address { get; set; }

        public string InstanceId { get; set; }

        public string AddressOnParent { get; set; }

        public string Parent { get; set; }
    }
}
