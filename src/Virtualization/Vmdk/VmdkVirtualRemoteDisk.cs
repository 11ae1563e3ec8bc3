namespace Replay.Common.Implementation.Virtualization.Vmdk
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;

    using Replay.Common.Contracts.Virtualization;
    using Replay.Common.VddkApi.Contracts;
    using Replay.Common.VddkApi.Contracts.NativeTypes;

    /// <summary>
    /// Class representing a virtual disk (VMDK) that is not local to the current machine.
    /// </summary>
    public class VmdkVirtualRemoteDisk : VmdkVirtualDisk
    {
        /// <summary>
        /// Remote snapshot descriptors end with this suffix; IsSnapshot uses it for remote paths.
        /// </summary>
        internal const string SnapshotSuffix = "-000001";

        /// <summary>
        /// Initializes a new instance of the <see cref="VmdkVirtualRemoteDisk"/> class.
        /// </summary>
        /// <param name="basePath">
        /// The path to the virtual disk descriptor.
        /// </param>
        /// <param name="snapshotPath">
        /// The path to the snapshot virtual virtual disk descriptor, if any.
        /// </param>
        /// <param name="connection">
        /// A <see cref="IVddkConnection"/> object representing the connection to use to open the VDDK handle
        /// </param>
        /// <param name="vddkApi">
        /// A pointer to an implementation of the VDDK API to use to operate on
        /// the disk
        /// </param>
        /// <param name="openFlags">
        /// Flags controlling the open operation.
        /// </param>
        /// <param name="id">
        /// An optional unique identifier for this disk.  This can be used to track disks that might be open more than once in the course of a transaction.
        /// If none is specified, a new one will be generated based on the disk path.
        /// </param>
        [SuppressMessage(
            "Microsoft.Naming",
            "CA1726:UsePreferredTerms",
            MessageId = "Flags",
            Justification = "They are called OpenFlags in the VDDK docs, so that's what I call them")]
        public VmdkVirtualRemoteDisk(string basePath, string snapshotPath, IVddkConnection connection, IVddkApi vddkApi, OpenFlags openFlags, Guid id = default(Guid))
            : base(basePath, snapshotPath, connection, vddkApi, openFlags, id)
        {
        }

        /// <summary>
        /// Returns a VmdkVirtualRemoteDisk instance attached to an existing virtual disk on disk.
        /// </summary>
        /// <param name="basePath">
        /// The path to the virtual disk descriptor.
        /// </param>
        /// <param name="snapPath">
        /// The path to the snapshot virtual disk descriptor, if any.
        /// </param>
        /// <param name="connection">
        /// A <see cref="IVddkConnection"/> object representing the connection to use to open the VDDK handle
        /// </param>
        /// <param name="api">
        /// A pointer to an implementation of the VDDK API to use to operate on the disk
        /// </param>
        /// <param name="openFlags">
        /// Flags controlling the open operation.
        /// </param>
        /// <returns>
        /// Returns a VmdkVirtualRemoteDisk instance attached to an existing virtual disk on disk.
        /// </returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "will tighten this up")]
        public static VmdkVirtualRemoteDisk AttachToExisting(string basePath, string snapPath, IVddkConnection connection, IVddkApi api, OpenFlags openFlags)
        {
            // A path with no file name part, such as one ending in a separator, is rejected before
            // any disk object is built.
            string baseName = Path.GetFileNameWithoutExtension(basePath);
            if (string.IsNullOrEmpty(baseName))
            {
                throw new ArgumentException(VirtualizationLocalization.PathIsInvalid, "basePath");
            }

            var disk = new VmdkVirtualRemoteDisk(basePath, snapPath, connection, api, openFlags);
            return disk;
        }

        /// <summary>
        /// Deletes the virtual disk.
        /// </summary>
        /// <param name="target">The disk target.</param>
        public override void Delete(VirtualDiskTarget target)
        {
            // Remote disks can never be deleted through this API; the call always throws.
            throw new InvalidOperationException(VirtualizationLocalization.CannotDeleteRemoteDisksThroughAPI);
        }

        /// <summary>
        /// Takes a snapshot of the virtual disk.
        /// </summary>
        /// <param name="progressCallback">An optional progress callback.</param>
        /// <param name="progressCallbackData">Opaque data passed to the callback.</param>
        public override void TakeSnapshot(Func<object, int, bool> progressCallback, object progressCallbackData)
        {
            // A remote snapshot only sets up the snapshot UUID metadata; no new child disk file is
            // created here.
            this.InitializeSnapshotUuidMetadata();
        }
    }
}
