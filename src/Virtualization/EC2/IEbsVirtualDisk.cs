using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.Virtualization.EC2Api;

namespace Replay.Common.Implementation.Virtualization.EC2
{
    /// <summary>
    /// An EBS volume as a virtual disk: its name (the AAName tag), the base volume, the snapshot
    /// volume (null when none) and the local disks they are attached as.
    /// </summary>
    public interface IEbsVirtualDisk : IVirtualDisk
    {
        string DiskName { get; }

        IEC2Volume BaseVolume { get; }

        IEC2Volume SnapshotVolume { get; set; }

        new string BaseFileName { get; set; }

        new string SnapshotFileName { get; set; }

        /// <summary>Closes the disk and detaches its volumes from the Core's instance.</summary>
        void Detach();
    }
}
