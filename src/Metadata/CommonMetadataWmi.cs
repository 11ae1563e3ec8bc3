using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.WmiApi.Environment;

namespace Replay.Common.Implementation.Metadata
{
    /// <summary>
    /// What the common metadata reads over WMI once per service: the OS caption, the kind of
    /// virtual machine and the storage controllers.
    /// </summary>
    internal class CommonMetadataWmi
    {
        public string OSCaption { get; set; }

        public VirtualMachineType VirtualMachineType { get; set; }

        public StorageControllersCollection StorageControllers { get; } = new StorageControllersCollection();
    }
}
