using System;
using Replay.Common.VddkApi.Contracts;

namespace Replay.Common.VddkApi.Implementation
{
    /// <summary>
    /// A volume of a disk set: its mount point is asked of the library at each read. The library
    /// frees volume handles with their disk set, so disposing one frees nothing.
    /// </summary>
    public class VddkVolumeHandle : IVddkVolumeHandle
    {
        private readonly Func<string> _mountPoint;
        private readonly Action<bool> _mount;
        private readonly Action<bool> _dismount;

        public VddkVolumeHandle(Func<string> mountPoint, Action<bool> mount, Action<bool> dismount)
        {
            _mountPoint = mountPoint;
            _mount = mount;
            _dismount = dismount;
        }

        public bool IsMounted => MountPoint != null;

        public string MountPoint => _mountPoint();

        public void Mount(bool readOnly)
        {
            _mount(readOnly);
        }

        public void Dismount(bool forceDismount)
        {
            _dismount(forceDismount);
        }

        public void Dispose()
        {
        }
    }
}
