/*
 * The disk provider's answer, serialised as a data contract: disks grouped under the Id of the
 * storage location they lie in, plus attached disks that lie in none.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Virtual.StorageMetadata
{
    /// <summary>
    /// An appliance machine's disks by storage location id, and those attached outside any.
    /// </summary>
    [DataContract]
    public class VirtualApplianceDisksInformationSummary
    {
        /// <summary>
        /// Both members start empty rather than null, so a caller can enumerate or add to them
        /// without checks.
        /// </summary>
        public VirtualApplianceDisksInformationSummary()
        {
            DisksByStorageLocations = new Dictionary<Guid, VirtualApplianceDiskDescriptorCollection>();
            OrphanedAttachedDisks = new VirtualApplianceDiskDescriptorCollection();
        }

        [DataMember]
        public Dictionary<Guid, VirtualApplianceDiskDescriptorCollection> DisksByStorageLocations { get; set; }

        [DataMember]
        public VirtualApplianceDiskDescriptorCollection OrphanedAttachedDisks { get; set; }
    }
}
