namespace Replay.Common.Implementation.Virtualization.Vhd
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading.Tasks;
    using Replay.Common.Contracts.Virtualization;
    using Replay.Common.SSHClient;

    /// <summary>
    /// VHD and VHDX files of this machine through Windows' virtual disk API
    /// (<see cref="NativeVhdVirtualDisk"/>, Windows 8 / Server 2012 and later). The managed VHD
    /// implementation a false useNativeApi would pick, and VHDs on remote Linux machines, are not
    /// in the build: every local disk is native, remote ones are not supported.
    /// </summary>
    public class VhdVirtualDiskFactory : IVhdVirtualDiskFactory
    {
        private readonly ConcurrentDictionary<Guid, Task<IVirtualDisk>> _creationTasks = new ConcurrentDictionary<Guid, Task<IVirtualDisk>>();

        /// <summary>
        /// A preallocated disk is fixed, any other dynamic.
        /// </summary>
        public IVirtualDisk Create(string path, ulong bytesCapacity, uint bytesPerSector, bool containsBootSystemVolume, bool preallocate, bool useNativeApi = false)
        {
            return NativeVhdVirtualDisk.CreateVhd(path, bytesCapacity, bytesPerSector, containsBootSystemVolume, !preallocate);
        }

        /// <summary>
        /// Creates the disk in the background; GetVirtualDiskFromTask hands it out once.
        /// </summary>
        public Guid StartCreateVirtualDiskTask(string path, ulong bytesCapacity, uint bytesPerSector, bool containsBootSystemVolume, bool preallocate, bool useNativeApi = false)
        {
            var taskId = Guid.NewGuid();
            _creationTasks[taskId] = Task.Run(() => Create(path, bytesCapacity, bytesPerSector, containsBootSystemVolume, preallocate, useNativeApi));
            return taskId;
        }

        /// <summary>
        /// The disk the task created, waiting for it; null for an unknown or already taken task.
        /// A failed creation throws its exception.
        /// </summary>
        public IVirtualDisk GetVirtualDiskFromTask(Guid taskId)
        {
            Task<IVirtualDisk> task;
            return _creationTasks.TryRemove(taskId, out task) ? task.GetAwaiter().GetResult() : null;
        }

        public IVirtualDisk CreateRemote(string path, ulong bytesCapacity, uint bytesPerSector, bool containsBootSystemVolume, bool preallocate, IRemoteLinuxMachine remoteLinuxMachine)
        {
            throw new NotSupportedException();
        }

        public IVirtualDisk Open(string path, bool useNativeApi = false)
        {
            return NativeVhdVirtualDisk.OpenExisting(path);
        }

        public IVirtualDisk OpenGetInfo(string path)
        {
            return NativeVhdVirtualDisk.OpenGetInfo(path);
        }

        public IVirtualDisk OpenRemote(string path, IRemoteLinuxMachine remoteLinuxMachine)
        {
            throw new NotSupportedException();
        }
    }
}
