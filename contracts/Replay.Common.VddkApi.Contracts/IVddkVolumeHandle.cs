using System;

namespace Replay.Common.VddkApi.Contracts
{
    /// <summary>
    /// A volume of a disk set, mountable on this machine; disposing releases it.
    /// </summary>
    public interface IVddkVolumeHandle : IDisposable
    {
        bool IsMounted { get; }

        /// <summary>Where the volume is mounted; null while it is not.</summary>
        string MountPoint { get; }

        void Mount(bool readOnly);

        void Dismount(bool forceDismount);
    }
}
