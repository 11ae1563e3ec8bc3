using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Virtualization.HyperV.Protection;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// A virtual disk shared between machines of a host, and the machines sharing it.
    /// </summary>
    [DataContract]
    public class SharedVhdx
    {
        public SharedVhdx()
        {
            VirtualMachinesWithSharedVhdx = new List<Guid>();
        }

        [DataMember]
        public Guid VirtualDiskId { get; set; }

        [DataMember]
        public string VirtualDiskPath { get; set; }

        [DataMember]
        public VirtualHardDiskFormat VirtualHardDiskFormat { get; set; }

        [DataMember]
        public List<Guid> VirtualMachinesWithSharedVhdx { get; set; }
    }
}
