namespace Replay.Common.Implementation.Virtualization.Vhd
{
    using System;
    using Replay.Common.Contracts;
    using Replay.Common.Contracts.Virtualization;
    using Replay.Common.SSHClient;

    /// <summary>
    /// Vhd virtual disk factory.
    /// </summary>
    public interface IVhdVirtualDiskFactory : IWindowsAzureVhdVirtualDiskFactory
    {
        /// <summary>
        /// Creates the specified VHD file.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="bytesCapacity">The bytes capacity.</param>
        /// <param name="bytesPerSector">The bytes per sector.</param>
        /// <param name="containsBootSystemVolume">if set to <c>true</c> [contains boot system volume].</param>
        /// <param name="preallocate">if set to <c>true</c> [preallocate].</param>
        /// <param name="useNativeApi">if set to <c>true</c> [use native API].</param>
        /// <returns>Created Virtual Disk</returns>
        IVirtualDisk Create(string path, ulong bytesCapacity, uint bytesPerSector, bool containsBootSystemVolume, bool preallocate, bool useNativeApi = false);

        /// <summary>
        /// Starts the create virtual disk task.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="bytesCapacity">The bytes capacity.</param>
        /// <param name="bytesPerSector">The bytes per sector.</param>
        /// <param name="containsBootSystemVolume">if set to <c>true</c> [contains boot system volume].</param>
        /// <param name="preallocate">if set to <c>true</c> [preallocate].</param>
        /// <param name="useNativeApi">if set to <c>true</c> [use native API].</param>
        /// <returns>Guid of the created task.</returns>
        Guid StartCreateVirtualDiskTask(string path, ulong bytesCapacity, uint bytesPerSector, bool containsBootSystemVolume, bool preallocate, bool useNativeApi = false);

        /// <summary>
        /// Gets the virtual disk from task.
        /// </summary>
        /// <param name="taskId">The task id.</param>
        /// <returns>Created virtual disk.</returns>
        IVirtualDisk GetVirtualDiskFromTask(Guid taskId);

        /// <summary>
        /// Creates the remote.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="bytesCapacity">The bytes capacity.</param>
        /// <param name="bytesPerSector">The bytes per sector.</param>
        /// <param name="containsBootSystemVolume">if set to <c>true</c> [contains boot system volume].</param>
        /// <param name="preallocate">if set to <c>true</c> [preallocate].</param>
        /// <param name="remoteLinuxMachine">The remote linux machine.</param>
        /// <returns>Created virtual disk.</returns>
        IVirtualDisk CreateRemote(string path, ulong bytesCapacity, uint bytesPerSector, bool containsBootSystemVolume, bool preallocate, IRemoteLinuxMachine remoteLinuxMachine);

        /// <summary>
        /// Opens the specified VHD file.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="useNativeApi">if set to <c>true</c> [use native API].</param>
        /// <returns>Vhd Virtual disk</returns>
        IVirtualDisk Open(string path, bool useNativeApi = false);

        /// <summary>
        /// Opens the specified VHD file to obtain information about the disk.
        /// This method supports opening dynamic disks that is attached.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>Vhd Virtual disk</returns>
        IVirtualDisk OpenGetInfo(string path);

        /// <summary>
        /// Opens the remote.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="remoteLinuxMachine">The remote linux machine.</param>
        /// <returns>Opened virtual disk.</returns>
        IVirtualDisk OpenRemote(string path, IRemoteLinuxMachine remoteLinuxMachine);
    }
}
