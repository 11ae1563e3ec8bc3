using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Virtual.StorageLocations
{
    /// <summary>
    /// A storage location registered for an appliance's virtual machines; IsValid null: not
    /// checked yet.
    /// </summary>
    [DataContract]
    [KnownType(typeof(HyperVApplianceStorageLocation))]
    public class VirtualApplianceStorageLocationBase
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public bool? IsValid { get; set; }
    }
}
