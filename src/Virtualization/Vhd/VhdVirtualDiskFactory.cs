namespace Replay.Common.Implementation.Virtualization.Vhd
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading.Tasks;
    using Microsoft.WindowsAzure.Storage.Blob;
    using Replay.Common.Contracts.Virtualization;
    using Replay.Common.Implementation.Virtualization.Azure;
    using Replay.Common.SSHClient;

    /// <summary>
    /// VHD files in managed code (<see cref="VhdVirtualDisk"/>), on this machine or, through
    /// <see cref="RemoteVhdVirtualDisk"/>, on a remote Linux machine; with useNativeApi, VHD and VHDX
    /// files of this machine through Windows' virtual disk API (<see cref="NativeVhdVirtualDisk"/>,
    /// Windows 8 / Server 2012 and later); page blobs in an Azure blob container through
    /// <see cref="WindowsAzureVhdVirtualDisk"/>.
    /// </summary>
    public class VhdVirtualDiskFactory : IVhdVirtualDiskFactory
    {
        private readonly ConcurrentDictionary<Guid, Task<IVirtualDisk>> _creationTasks = new ConcurrentDictionary<Guid, Task<IVirtualDisk>>();

        /// <summary>
        /// A preallocated disk is fixed, any other dynamic.
        /// </summary>
        public IVirtualDisk Create(string path, ulong bytesCapacity, uint bytesPerSector, bool containsBootSystemVolume, bool preallocate, bool useNativeApi = false)
        {
            return useNativeApi
                ? (IVirtualDisk)NativeVhdVirtualDisk.CreateVhd(path, bytesCapacity, bytesPerSector, containsBootSystemVolume, !preallocate)
                : new VhdVirtualDisk().Create(path, bytesCapacity, bytesPerSector, containsBootSystemVolume, preallocate);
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
            return new RemoteVhdVirtualDisk(remoteLinuxMachine).Create(path, bytesCapacity, bytesPerSector, containsBootSystemVolume, preallocate);
        }

        public IVirtualDisk Open(string path, bool useNativeApi = false)
        {
            return useNativeApi ? (IVirtualDisk)NativeVhdVirtualDisk.OpenExisting(path) : new VhdVirtualDisk().Open(path);
        }

        public IVirtualDisk OpenGetInfo(string path)
        {
            return NativeVhdVirtualDisk.OpenGetInfo(path);
        }

        public IVirtualDisk OpenRemote(string path, IRemoteLinuxMachine remoteLinuxMachine)
        {
            return new RemoteVhdVirtualDisk(remoteLinuxMachine).Open(path);
        }

        /// <summary>
        /// Azure takes fixed VHDs only, so the disk is preallocated.
        /// </summary>
        public IVirtualDisk CreateWindowsAzure(CloudBlobContainer blobContainer, string path, ulong bytesCapacity, uint bytesPerSector, bool containsBootSystemVolume)
        {
            return new WindowsAzureVhdVirtualDisk(blobContainer).Create(path, bytesCapacity, bytesPerSector, containsBootSystemVolume, true);
        }

        public IVirtualDisk OpenWindowsAzure(CloudBlobContainer blobContainer, string path)
        {
            return new WindowsAzureVhdVirtualDisk(blobContainer).Open(path);
        }
    }
}
