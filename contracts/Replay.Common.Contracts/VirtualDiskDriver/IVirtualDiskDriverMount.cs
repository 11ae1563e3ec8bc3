using System.Net;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.VirtualDiskDriver
{
    /// <summary>
    /// A recovery point mounted through the virtual-disk driver.
    /// </summary>
    public interface IVirtualDiskDriverMount
    {
        /// <summary>The mount point, null when none is known.</summary>
        string MountPoint { get; }

        VolumeName VirtualVolumeName { get; }

        string VolumeImageId { get; }

        global::Cloud.Common.Contracts.Storage.VolumeImageId CloudVolumeImageId { get; }

        uint Epoch { get; }

        uint StartEpoch { get; }

        IPEndPoint ReplayEngineEndPoint { get; }

        byte[] RawHeader { get; }

        MountFlags Flags { get; }

        uint StreamCount { get; }

        string RemoteMountName { get; }

        void Dismount();

        /// <summary>The DataContract object of type T that follows the legacy file header in RawHeader.</summary>
        T GetEncapsulatedHeaderObject<T>();
    }
}
