/*
 * A data-contract list of hypervisor configuration files, serialized as a plain collection.
 */
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization
{
    [CollectionDataContract]
    public class VirtualMachineConfigurationFileCollection : Collection<VirtualMachineConfigurationFile>
    {
    }
}
