/*
 * Disk descriptors of one storage location, or the orphans, serialised as a data-contract
 * collection.
 */
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Virtual.StorageMetadata
{
    [CollectionDataContract]
    public class VirtualApplianceDiskDescriptorCollection : Collection<VirtualApplianceDiskDescriptor>
    {
    }
}
