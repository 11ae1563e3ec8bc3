using System;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A volume of a virtual disk set, mountable on this machine.
    /// </summary>
    public interface IVirtualDiskVolume : IDisposable
    {
        /// <summary>The zero-based position of the volume in its set.</summary>
        uint Ordinal { get; }

        bool IsMounted { get; }

        string MountPoint { get; }

        void Mount(bool readOnly);

        void Dismount(bool forceDismount);
    }
}
