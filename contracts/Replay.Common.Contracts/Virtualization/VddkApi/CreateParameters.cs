using System.Runtime.Serialization;
using Replay.Common.VddkApi.Contracts.NativeTypes;

namespace Replay.Common.Contracts.Virtualization.VddkApi
{
    /// <summary>
    /// The disk library's create parameters as they are sent to the VMware proxy process, with the
    /// connection's handle there.
    /// </summary>
    [DataContract]
    public class CreateParameters
    {
        public CreateParameters(Replay.Common.VddkApi.Contracts.NativeTypes.CreateParameters parameters, long ptr)
        {
            DiskType = parameters.DiskType;
            AdapterType = parameters.AdapterType;
            HardwareVersion = parameters.HardwareVersion;
            CapacityInSectors = parameters.CapacityInSectors;
            Ptr = ptr;
        }

        [DataMember]
        public DiskType DiskType { get; set; }

        [DataMember]
        public AdapterType AdapterType { get; set; }

        [DataMember]
        public HardwareVersion HardwareVersion { get; set; }

        [DataMember]
        public ulong CapacityInSectors { get; set; }

        /// <summary>The connection's handle in the proxy process.</summary>
        [DataMember]
        public long Ptr { get; set; }
    }
}
