namespace Replay.Common.Implementation.Virtualization.HyperV.HyperVAgent
{
    using System;
    using System.Threading;

    using Replay.Common.Contracts.Virtualization;

    /// <summary>
    /// Hyper-V virtual machine managed on a remote host.
    /// </summary>
    public interface IRemoteHyperVWmiVirtualMachine : IHyperVWmiVirtualMachine, IDisposable
    {
        /// <summary>
        /// Gets the name of the remote host.
        /// </summary>
        string RemoteHostName { get; }

        /// <summary>
        /// Creates the virtual disk on the remote host.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="bytesCapacity">The bytes capacity.</param>
        /// <param name="bytesPerSector">The bytes per sector.</param>
        /// <param name="containsBootSystemVolume">if set to <c>true</c> [contains boot system volume].</param>
        /// <returns>Created virtual disk.</returns>
        IVirtualDisk CreateVirtualDisk(string path, ulong bytesCapacity, uint bytesPerSector, bool containsBootSystemVolume);

        /// <summary>
        /// Starts the create virtual disk task on the remote host.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="bytesCapacity">The bytes capacity.</param>
        /// <param name="bytesPerSector">The bytes per sector.</param>
        /// <param name="containsBootSystemVolume">if set to <c>true</c> [contains boot system volume].</param>
        /// <returns>Guid of the created task.</returns>
        Guid StartCreateVirtualDiskTask(string path, ulong bytesCapacity, uint bytesPerSector, bool containsBootSystemVolume);

        /// <summary>
        /// Gets the virtual disk from task.
        /// </summary>
        /// <param name="taskId">The task id.</param>
        /// <returns>Created virtual disk.</returns>
        IVirtualDisk GetVirtualDiskFromTask(Guid taskId);

        /// <summary>
        /// Opens the virtual disk on the remote host.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="canBeCancelled">Value indicating whether the operation can be cancelled.</param>
        /// <returns>Opened virtual disk.</returns>
        IVirtualDisk OpenVirtualDisk(string path, bool canBeCancelled = true);

        /// <summary>
        /// Uploads the virtual disk to the remote host.
        /// </summary>
        /// <param name="localSourcePath">The local source path.</param>
        /// <param name="remoteTargetPath">The remote target path.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="progressCallback">The progress callback.</param>
        void UploadVirtualDisk(string localSourcePath, string remoteTargetPath, CancellationToken cancellationToken, Action<ulong, ulong> progressCallback = null);

        /// <summary>
        /// Determines whether the virtual disk file exists on the remote host.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="canBeCancelled">Value indicating whether the operation can be cancelled.</param>
        /// <returns><value>true</value> if the file exists, otherwise <value>false</value>.</returns>
        bool ExistVirtualDiskFile(string path, bool canBeCancelled = true);

        /// <summary>
        /// Deletes the virtual disk file on the remote host.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="canBeCancelled">Value indicating whether the operation can be cancelled.</param>
        void DeleteVirtualDiskFile(string path, bool canBeCancelled = true);
    }
}
