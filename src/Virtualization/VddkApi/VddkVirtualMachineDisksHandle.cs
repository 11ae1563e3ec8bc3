using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.VddkApi.Contracts;

namespace Replay.Common.Implementation.Virtualization.VddkApi
{
    /// <summary>
    /// The named disks of one machine, opened through the disk library. The handle owns them:
    /// Dispose disposes each disk, then passes the handle to the callback once.
    /// </summary>
    public sealed class VddkVirtualMachineDisksHandle : IVirtualMachineDisksHandle
    {
        private readonly List<Tuple<string, IVirtualDisk>> _disks;
        private Action<IVirtualMachineDisksHandle> _disposeCallback;

        public VddkVirtualMachineDisksHandle(IVddkApi vddkApi, IEnumerable<Tuple<string, IVirtualDisk>> disks, Action<IVirtualMachineDisksHandle> disposeCallback)
        {
            _disks = new List<Tuple<string, IVirtualDisk>>(disks);
            _disposeCallback = disposeCallback;
        }

        public IVirtualDisk GetDisk(string name)
        {
            var disk = _disks.SingleOrDefault(d => d.Item1 == name);

            if (disk == null)
            {
                throw new ArgumentException(VirtualizationLocalization.TheSpecifiedDiskNameDoesNotExist, "name");
            }

            return disk.Item2;
        }

        /// <summary>
        /// Puts newDisk in the place of the disk of that name; the old disk is the caller's to dispose.
        /// </summary>
        public void ReplaceDisk(string name, IVirtualDisk newDisk)
        {
            var index = _disks.FindIndex(d => d.Item1 == name);

            if (index < 0)
            {
                throw new ArgumentException(VirtualizationLocalization.TheSpecifiedDiskNameDoesNotExist, "name");
            }

            _disks[index] = new Tuple<string, IVirtualDisk>(name, newDisk);
        }

        public void Dispose()
        {
            if (_disposeCallback == null)
            {
                return;
            }

            foreach (var disk in _disks)
            {
                disk.Item2.Dispose();
            }

            _disposeCallback(this);
            _disposeCallback = null;
        }
    }
}
