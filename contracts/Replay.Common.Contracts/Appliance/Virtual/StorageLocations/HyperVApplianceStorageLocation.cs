/*
 * A folder-backed location; the base type's KnownType entry lets it serialise wherever the base
 * type is declared.
 */
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Virtual.StorageLocations
{
    /// <summary>A folder on the Hyper-V host.</summary>
    [DataContract]
    public class HyperVApplianceStorageLocation : VirtualApplianceStorageLocationBase
    {
        [DataMember]
        public string FolderPath { get; set; }
    }
}
