namespace Replay.Common.Implementation.Virtualization.Vmdk
{
    using System;
    using System.IO;

    using Replay.Common.Contracts.Virtualization;
    using Replay.Common.Contracts.Win32Api;
    using Replay.Common.VddkApi.Contracts;
    using Replay.Common.VddkApi.Contracts.NativeTypes;
    using Replay.Localization.Base.Contracts;
    using Replay.Logging;

    /// <summary>
    /// A virtual disk (VMDK) in this machine's file system. Its snapshot is a child disk beside it,
    /// named as the base with "-snapshot" in place of the extension (the ending by which
    /// VmdkVirtualDiskFactory.IsSnapshot tells a local snapshot).
    /// </summary>
    public class VmdkVirtualLocalDisk : VmdkVirtualDisk
    {
        /// <summary>
        /// Local snapshot disk names end with this suffix; IsSnapshot uses it for local paths.
        /// </summary>
        internal const string SnapshotSuffix = "-snapshot";

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public VmdkVirtualLocalDisk(string basePath, string snapshotPath, IVddkConnection connection, IVddkApi vddkApi, IWin32 win32, OpenFlags openFlags = OpenFlags.None, Guid id = default(Guid))
            : base(basePath, snapshotPath, connection, vddkApi, openFlags, id)
        {
        }

        /// <summary>
        /// Opens an existing local disk; without a snapshot path, a snapshot disk left beside the
        /// base (see GetChildDiskPath) is opened with it.
        /// </summary>
        public static VmdkVirtualLocalDisk AttachToExisting(string basePath, string snapPath, IVddkConnection connection, IVddkApi api, IWin32 win32, OpenFlags openFlags)
        {
            if (string.IsNullOrEmpty(Path.GetFileNameWithoutExtension(basePath)))
            {
                throw new ArgumentException(VirtualizationLocalization.PathIsInvalid, "basePath");
            }

            if (string.IsNullOrEmpty(snapPath))
            {
                string childPath = GetChildDiskPath(basePath);
                if (api.DiskExists(connection, childPath))
                {
                    _logger.Debug("Disk '{0}' has previously created snapshot '{1}'. Will use it", basePath, childPath);
                    snapPath = childPath;
                }
            }

            return new VmdkVirtualLocalDisk(basePath, snapPath, connection, api, win32, openFlags);
        }

        /// <summary>
        /// The path of this disk's snapshot (child) disk.
        /// </summary>
        public string GetChildDiskPath()
        {
            return GetChildDiskPath(BaseFileName);
        }

        /// <summary>
        /// Creates the snapshot disk as a child of the base and mounts it; a child left from an
        /// earlier run is deleted first.
        /// </summary>
        public override void TakeSnapshot(Func<object, int, bool> progressCallback, object progressCallbackData)
        {
            if (HasSnapshot)
            {
                throw new InvalidOperationException(VirtualizationLocalization.UnableToTakeNewSSWhenItsOutstand);
            }

            string childPath = GetChildDiskPath();
            if (VddkApi.DiskExists(Connection, childPath))
            {
                VddkApi.Delete(Connection, childPath);
            }

            _logger.Debug("Creating snapshot disk at path '{0}'", childPath);
            VddkApi.CreateChild(BaseHandle, childPath, DiskType.MonolithicSparse, progressCallback, progressCallbackData);
            OpenSnapshot(childPath);
            InitializeSnapshotUuidMetadata();
        }

        /// <summary>
        /// Snapshot deletes the snapshot disk; Base deletes the snapshot and the base, and closes
        /// the disk.
        /// </summary>
        public override void Delete(VirtualDiskTarget target)
        {
            string snapshotPath = SnapshotFileName;
            if (target == VirtualDiskTarget.Snapshot)
            {
                if (HasSnapshot)
                {
                    CloseSnapshot();
                    VddkApi.Delete(Connection, snapshotPath);
                }
                else
                {
                    _logger.Warn("Virtual disk '{0}' does not have a snapshot. Cannot delete its snapshot.", BaseFileName);
                }
            }
            else if (target == VirtualDiskTarget.Base)
            {
                Dispose();
                if (snapshotPath != null)
                {
                    VddkApi.Delete(Connection, snapshotPath);
                }

                VddkApi.Delete(Connection, BaseFileName);
            }
            else
            {
                throw new InvalidOperationException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.VirtualDiskTargetUnknownCouldntOperateDelete, target));
            }
        }

        private static string GetChildDiskPath(string basePath)
        {
            return Path.ChangeExtension(basePath, null) + SnapshotSuffix;
        }
    }
}
