/*
 * Plain property bag tying a storage controller type to a disk's number, location and path, the
 * last three kept as strings.
 */
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Implementation.Virtualization.HyperV
{
    public class StorageControllerDisk 
    {
        public VirtualMachineStorageController ControllerType { get; set; }

        public string Number { get; set; }

        public string Location { get; set; }

        public string Path { get; set; }
    }
}
