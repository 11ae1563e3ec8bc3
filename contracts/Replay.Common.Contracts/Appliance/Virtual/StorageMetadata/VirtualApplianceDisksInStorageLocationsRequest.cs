using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Appliance.Virtual.StorageLocations;
using Replay.Common.Contracts.Storage;

namespace Replay.Common.Contracts.Appliance.Virtual.StorageMetadata
{
    /// <summary>
    /// Asks for the disks of an appliance machine (by its Hyper-V agent session) in the given
    /// storage locations, matched to the host's disks.
    /// </summary>
    [DataContract]
    public class VirtualApplianceDisksInStorageLocationsRequest
    {
        public VirtualApplianceDisksInStorageLocationsRequest()
        {
            StorageLocations = new List<VirtualApplianceStorageLocationBase>();
            MsftDisks = new List<MsftDiskSummary>();
        }

        [DataMember]
        public Guid VirtualMachineSessionId { get; set; }

        [DataMember]
        public List<VirtualApplianceStorageLocationBase> StorageLocations { get; set; }

        [DataMember]
        public List<MsftDiskSummary> MsftDisks { get; set; }
    }
}
