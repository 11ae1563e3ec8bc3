/*
 * Reads disks, partitions and volumes from the Windows Storage management namespace
 * (root\Microsoft\Windows\Storage) and runs provider methods on them, such as Online, Initialize,
 * Clear, CreatePartition, AddAccessPath and Format. Each public operation builds a WQL query and
 * runs it through a WMI wrapper that is created on first use. It then either converts each
 * returned ManagementObject into an IMsftDisk, IMsftPartition or IMsftVolume, or invokes a method
 * on it. Every ManagementObject obtained is disposed in a finally block, so it is released even
 * when a step throws. After each method call the code checks for null output and then for a
 * non-zero ReturnValue, and turns either into an MsftException with a localized message.
 */
namespace Replay.Common.Implementation.OperatingSystem.Provisioning.RaidObjects
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Linq;
    using System.Management;
    using Logging;
    using Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects;
    using Replay.Common.Contracts.Storage;
    using Replay.Common.Contracts.WmiApi;
    using Replay.Localization.Base.Contracts;

    /// <summary>
    /// Provides objects from Microsoft Storage class.
    /// </summary>
    public sealed class MsftStorageObjectsProvider : IMsftStorageObjectsProvider
    {
        /// <summary>
        /// Static and shared by all instances. It only writes debug or warning messages just before
        /// an MsftException is thrown, so the failing disk or partition numbers appear in the log.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Passed unchanged to every wrapper the factory creates, both the cached Storage-namespace
        /// wrapper and the per-call cimv2 wrappers.
        /// </summary>
        private readonly uint _retryCount;

        /// <summary>
        /// Passed with the retry count to each factory call. Its effect is up to the wrapper; this
        /// class only forwards it.
        /// </summary>
        private readonly TimeSpan _retryTimeout;

        /// <summary>
        /// Creates the cached Storage-namespace wrapper lazily. It also creates a new cimv2 wrapper
        /// on each call to GetRemovableMediaMountPoints and GetVolumeManagementObject.
        /// </summary>
        private readonly IWmiWrapperFactory _wmiWrapperFactory;

        /// <summary>
        /// Stays null until WmiWrapper is first read, then holds the same wrapper for the life of
        /// this instance.
        /// </summary>
        private IWmiWrapper _wmiWrapper;

        /// <summary>
        /// Initializes a new instance of the <see cref="MsftStorageObjectsProvider"/> class.
        /// </summary>
        /// <param name="wmiWrapperFactory">WMI wrapper factory.</param>
        /// <param name="retryCount">Retry count.</param>
        /// <param name="retryTimeout">Retry timeout.</param>
        public MsftStorageObjectsProvider(IWmiWrapperFactory wmiWrapperFactory, uint retryCount, TimeSpan retryTimeout)
        {
            // No argument is checked and no WMI connection is made here. The first connection
            // happens when WmiWrapper is first read.
            _wmiWrapperFactory = wmiWrapperFactory;
            _retryCount = retryCount;
            _retryTimeout = retryTimeout;
        }

        private IWmiWrapper WmiWrapper
        {
            // Creates the Storage-namespace wrapper on the first read and returns the cached one
            // after that. Every MSFT_* query in this class goes through it, while Win32_Volume
            // queries use a separate cimv2 wrapper.
            get { return _wmiWrapper ?? (_wmiWrapper = _wmiWrapperFactory.Create(@"\root\Microsoft\Windows\Storage", _retryCount, _retryTimeout)); }
        }

        /// <summary>
        /// Gets all disks..
        /// </summary>
        /// <returns>Collection of disks.</returns>
        public IEnumerable<IMsftDisk> GetAllDisks()
        {
            // ToList materializes the query result, because GetDisksWithDispose walks it twice:
            // once to convert and once to dispose. No matching disks gives an empty collection,
            // not null.
            return GetDisksWithDispose(
                () => WmiWrapper.ExecuteQuery("SELECT * FROM MSFT_Disk").ToList(),
                CreateDiskInstance);
        }

        /// <summary>
        /// Gets a disk by disk number.
        /// </summary>
        /// <param name="diskNumber">Disk number.</param>
        /// <returns>Disk.</returns>
        public IMsftDisk GetDiskByNumber(uint diskNumber)
        {
            // The number is formatted with the invariant culture. For example, 3 yields "SELECT *
            // FROM MSFT_Disk WHERE Number=3".
            string query = string.Format(
                CultureInfo.InvariantCulture,
                "SELECT * FROM MSFT_Disk WHERE Number={0}",
                diskNumber);

            // The helper has already converted and disposed every row before SingleOrDefault runs.
            // Zero rows give null; two or more rows make SingleOrDefault throw
            // InvalidOperationException.
            var result = GetDisksWithDispose(
                () => WmiWrapper.ExecuteQuery(query).ToList(),
                CreateDiskInstance)
                .SingleOrDefault();

            // A missing disk is logged and turned into an MsftException, so callers never receive
            // null from this method.
            if (result == null)
            {
                _logger.Debug("Disk with number {0} was not found", diskNumber);
                throw new MsftException(SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.MsftDiskNotFoundError, diskNumber));
            }

            return result;
        }

        /// <summary>
        /// Gets bootable partitions.
        /// </summary>
        /// <returns>Bootable partition on the system.</returns>
        public IEnumerable<IMsftPartition> GetBootablePartitions()
        {
            // The disk argument is null, so GetPartitionsWithDispose looks up each partition's
            // owning disk by its DiskNumber. This can add one extra disk query per distinct disk.
            const string query = "SELECT * FROM MSFT_Partition WHERE IsActive=true OR IsBoot=true";

            return GetPartitionsWithDispose(
                null,
                () => WmiWrapper.ExecuteQuery(query).ToList(),
                CreatePartitionInstance);
        }

        /// <summary>
        /// Gets online partitions.
        /// </summary>
        /// <returns>All the online partitions on the compute.</returns>
        public IEnumerable<IMsftPartition> GetAllOnlinePartitions()
        {
            // Matches online partitions on every disk. Owning disks are resolved the same way as
            // in GetBootablePartitions.
            const string query = "SELECT * FROM MSFT_Partition WHERE IsOffline=False";

            return GetPartitionsWithDispose(
                null,
                () => WmiWrapper.ExecuteQuery(query).ToList(),
                CreatePartitionInstance);
        }

        /// <summary>
        /// Gets online partitions on a disk.
        /// </summary>
        /// <param name="disk">Disk.</param>
        /// <returns>Online partitions on the disk.</returns>
        public IEnumerable<IMsftPartition> GetOnlinePartitionsOnDisk(IMsftDisk disk)
        {
            // Filters on the given disk's number. That disk is also passed to the helper, so its
            // partitions reuse it instead of querying the disk again.
            string query = string.Format(
                CultureInfo.InvariantCulture,
                "SELECT * FROM MSFT_Partition WHERE DiskNumber={0} AND IsOffline=False",
                disk.DiskNumber);

            // Every row matches DiskNumber, so the helper finds the owning disk in its seeded
            // cache and never calls GetDiskByNumber here.
            return GetPartitionsWithDispose(
                disk,
                () => WmiWrapper.ExecuteQuery(query).ToList(),
                CreatePartitionInstance);
        }

        /// <summary>
        /// Gets all supported volumes on a partition.
        /// </summary>
        /// <param name="partition">Partition.</param>
        /// <returns>Collection of volumes.</returns>
        public IEnumerable<IMsftVolume> GetVolumesOnPartition(IMsftPartition partition)
        {
            // The partition-to-volume association class is read unfiltered. GetVolumesWithDispose
            // then keeps only the rows whose Partition reference names this partition's DiskId and
            // Offset.
            const string query = "SELECT * FROM MSFT_PartitionToVolume";
            return GetVolumesWithDispose(
                partition,
                () => WmiWrapper.ExecuteQuery(query).ToList(),
                CreateVolumeInstance);
        }

        /// <summary>
        /// Creates partition on the disk.
        /// </summary>
        /// <param name="disk">Disk.</param>
        /// <param name="initialize">A value indicating whether we should initialize disk.</param>
        /// <param name="partitionStyle">Partition style (MBR or GPT).</param>
        /// <param name="size">Size of partition.</param>
        /// <param name="useMaximumDiskSize">A value indicating whether we should use maximum disk size.</param>
        /// <param name="makeActive">A value indicating whether we should make partition active.</param>
        /// <returns>Partition.</returns>
        public IMsftPartition CreatePartition(IMsftDisk disk, bool initialize, PartitionStyle partitionStyle, ulong size, bool useMaximumDiskSize, bool makeActive)
        {
            // Provider methods can only be invoked on a live ManagementObject. So the disk is
            // fetched again by number instead of using the IMsftDisk snapshot passed in.
            string query = string.Format(
                CultureInfo.InvariantCulture,
                "SELECT * FROM MSFT_Disk WHERE Number={0}",
                disk.DiskNumber);

            // Unlike GetDiskByNumber, this result is used as a live object. It must be disposed,
            // which the outer finally does.
            ManagementObject diskManagementObject = WmiWrapper.ExecuteQuery(query).SingleOrDefault();

            if (diskManagementObject == null)
            {
                _logger.Debug("Disk with number {0} was not found", disk.DiskNumber);
                throw new MsftException(SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.MsftDiskNotFoundError, disk.DiskNumber));
            }

            try
            {
                // When initializing, the sequence is Online, Initialize, Clear (RemoveData and
                // RemoveOEM), then Initialize again. This leaves the disk initialized with the
                // requested style right before CreatePartition runs. The first Initialize may
                // return 41001, which InitializeDisk accepts. If any step throws, partition
                // creation is skipped and the disk object is still disposed.
                if (initialize)
                {
                    BringDiskOnline(diskManagementObject);
                    InitializeDisk(diskManagementObject, partitionStyle);
                    ClearDisk(diskManagementObject);
                    InitializeDisk(diskManagementObject, partitionStyle);
                }

                // Returns a freshly queried MSFT_Partition ManagementObject. That object is owned
                // here and disposed in the inner finally.
                var partition = CreatePartitionOnDisk(diskManagementObject, size, useMaximumDiskSize, makeActive);

                try
                {
                    // Properties are copied out while the object is still alive. Passing the
                    // caller's disk attaches it to the new partition without another disk lookup.
                    return CreatePartitionInstance(partition, disk);
                }
                finally
                {
                    partition.Dispose();
                }
            }
            finally
            {
                diskManagementObject.Dispose();
            }
        }

        /// <summary>
        /// Brings disk online.
        /// </summary>
        /// <param name="disk">Disk.</param>
        public void BringDiskOnline(IMsftDisk disk)
        {
            // Looks up the live disk by number, brings it online through the static helper, and
            // disposes the object afterwards. A disk that no longer exists throws MsftException
            // from GetDiskManagementObject.
            ActionWithDispose(() => GetDiskManagementObject(disk.DiskNumber), BringDiskOnline);
        }

        /// <summary>
        /// Makes disk writable.
        /// </summary>
        /// <param name="disk">Disk.</param>
        public void MakeDiskWritable(IMsftDisk disk)
        {
            // Same pattern as BringDiskOnline, but calls SetAttributes with IsReadOnly set to
            // false.
            ActionWithDispose(() => GetDiskManagementObject(disk.DiskNumber), MakeDiskWritable);
        }

        /// <summary>
        /// Refreshes disk.
        /// </summary>
        /// <param name="disk">Disk.</param>
        public void RefreshDisk(IMsftDisk disk)
        {
            // Same pattern, calling the provider's Refresh method on the live disk object.
            ActionWithDispose(() => GetDiskManagementObject(disk.DiskNumber), RefreshDisk);
        }

        /// <summary>
        /// Brings partition online.
        /// </summary>
        /// <param name="partition">Partition.</param>
        public void BringPartitionOnline(IMsftPartition partition)
        {
            // The partition is located by its disk's number plus its partition number, because the
            // IMsftPartition itself is only a snapshot of values.
            ActionWithDispose(
                () => GetPartitionManagementObject(partition.Disk.DiskNumber, partition.PartitionNumber),
                partitionObject =>
                    {
                        // A null context with a timeout of TimeSpan.MaxValue lets the method call
                        // wait as long as the provider takes. Every method invocation in this
                        // class uses the same options.
                        var options = new InvokeMethodOptions(null, TimeSpan.MaxValue);
                        var inParams = partitionObject.GetMethodParameters("Online");
                        var outParams = partitionObject.InvokeMethod("Online", inParams, options);

                        if (outParams == null)
                        {
                            throw new MsftException(OperatingSystemServiceLocalization.MsftBringPartitionOnlineUnknownError);
                        }

                        // ReturnValue is unboxed as uint, so the provider must return it as
                        // exactly that type. Any non-zero value is treated as a failure and put
                        // into the message.
                        if ((uint)outParams["ReturnValue"] != 0)
                        {
                            throw new MsftException(
                                string.Format(
                                    OperatingSystemServiceLocalization.Culture,
                                    OperatingSystemServiceLocalization.MsftBringPartitionOnlineError,
                                    outParams["ReturnValue"]));
                        }
                    });
        }

        /// <summary>
        /// Adds partition access path.
        /// </summary>
        /// <param name="partition">Partition.</param>
        /// <param name="accessPath">Access path.</param>
        public void AddPartitionAccessPath(IMsftPartition partition, string accessPath)
        {
            // Same lookup as BringPartitionOnline. The caller's path is passed as the AccessPath
            // input of AddAccessPath.
            ActionWithDispose(
                () => GetPartitionManagementObject(partition.Disk.DiskNumber, partition.PartitionNumber),
                partitionObject =>
                    {
                        var options = new InvokeMethodOptions(null, TimeSpan.MaxValue);
                        var inParams = partitionObject.GetMethodParameters("AddAccessPath");
                        inParams["AccessPath"] = accessPath;
                        var outParams = partitionObject.InvokeMethod("AddAccessPath", inParams, options);

                        if (outParams == null)
                        {
                            throw new MsftException(OperatingSystemServiceLocalization.MsftAddAccessPathUnknownError);
                        }

                        // Unlike RemovePartitionAccessPath, every non-zero code fails here,
                        // including a code meaning the path already exists.
                        if ((uint)outParams["ReturnValue"] != 0)
                        {
                            throw new MsftException(
                                SafeFormatter.Format(
                                    OperatingSystemServiceLocalization.Culture,
                                    OperatingSystemServiceLocalization.MsftAddAccessPathError,
                                    outParams["ReturnValue"]));
                        }
                    });
        }

        /// <summary>
        /// Removes accessPath from the partition through the provider's RemoveAccessPath method.
        /// Removing a path that is already gone counts as success, so calling this twice does not
        /// throw. Any other non-zero code is logged as a warning, with the disk number, partition
        /// number and path, and then thrown.
        /// </summary>
        public void RemovePartitionAccessPath(IMsftPartition partition, string accessPath)
        {
            ActionWithDispose(
                () => GetPartitionManagementObject(partition.Disk.DiskNumber, partition.PartitionNumber),
                partitionObject =>
                {
                    var options = new InvokeMethodOptions(null, TimeSpan.MaxValue);
                    var inParams = partitionObject.GetMethodParameters("RemoveAccessPath");
                    inParams["AccessPath"] = accessPath;
                    var outParams = partitionObject.InvokeMethod("RemoveAccessPath", inParams, options);

                    // The null-output message includes the access path, which the other
                    // unknown-error messages in this class do not.
                    if (outParams == null)
                    {
                        throw new MsftException(SafeFormatter.Format(
                            OperatingSystemServiceLocalization.Culture,
                            OperatingSystemServiceLocalization.MsftRemoveAccessPathUnknownError,
                            accessPath));
                    }

                    // 0 means success and 42007 means that specified path does not exist
                    if ((uint)outParams["ReturnValue"] != 0 && (uint)outParams["ReturnValue"] != 42007)
                    {
                        // The exception is built first, so the warning log and the throw share the
                        // same object, including its code and path.
                        var ex = new MsftException(SafeFormatter.Format(
                            OperatingSystemServiceLocalization.Culture,
                            OperatingSystemServiceLocalization.MsftRemoveAccessPathError,
                            accessPath,
                            outParams["ReturnValue"]));
                        _logger.WarnException(ex, "Can not remove partition access path. Disk number: {0}, partition number {1}, access path: {2}", partition.Disk.DiskNumber, partition.PartitionNumber, accessPath);
                        throw ex;
                    }
                });
        }

        /// <summary>
        /// Assigns partition drive letter.
        /// </summary>
        /// <param name="partition">Partition.</param>
        /// <returns>Assigned drive letter.</returns>
        public string AssignPartitionDriveLetter(IMsftPartition partition)
        {
            // Assigns a drive letter by calling AddAccessPath with AssignDriveLetter set to true
            // and no AccessPath. The provider picks the letter.
            return FunctionWithDispose(
                () => GetPartitionManagementObject(partition.Disk.DiskNumber, partition.PartitionNumber),
                partitionObject =>
                    {
                        var options = new InvokeMethodOptions(null, TimeSpan.MaxValue);
                        var inParams = partitionObject.GetMethodParameters("AddAccessPath");
                        inParams["AssignDriveLetter"] = true;
                        var outParams = partitionObject.InvokeMethod("AddAccessPath", inParams, options);

                        if (outParams == null)
                        {
                            throw new MsftException(OperatingSystemServiceLocalization.MsftAssignLetterUnknownError);
                        }

                        if ((uint)outParams["ReturnValue"] != 0)
                        {
                            throw new MsftException(
                                SafeFormatter.Format(
                                    OperatingSystemServiceLocalization.Culture,
                                    OperatingSystemServiceLocalization.MsftAssignLetterError,
                                    outParams["ReturnValue"]));
                        }

                        // Get reloads the partition's properties. The object was read before the
                        // letter was assigned, so without this call DriveLetter would still show
                        // the old value.
                        partitionObject.Get();
                        // The letter is converted to a string while the object is still alive.
                        // FunctionWithDispose disposes the object right after this returns.
                        return partitionObject["DriveLetter"].ToString();
                    });
        }

        /// <summary>
        /// Formats volume and assigns label.
        /// </summary>
        /// <param name="volume">Volume.</param>
        /// <param name="label">Volume label.</param>
        public void FormatVolume(IMsftVolume volume, string label)
        {
            // The volume is found through cimv2 Win32_Volume, using the IMsftVolume's ObjectId as
            // the DeviceId value in the query. It is not found through the Storage namespace.
            ActionWithDispose(
                () => GetVolumeManagementObject(volume.ObjectId),
                volumeObject =>
                    {
                        var options = new InvokeMethodOptions(null, TimeSpan.MaxValue);
                        var inParams = volumeObject.GetMethodParameters("Format");
                        // Only QuickFormat and Label are set. Every other Format parameter is left
                        // at the provider's default.
                        inParams["QuickFormat"] = true;
                        inParams["Label"] = label;
                        var outParams = volumeObject.InvokeMethod("Format", inParams, options);

                        if (outParams == null)
                        {
                            throw new MsftException(OperatingSystemServiceLocalization.MsftFormatUnknownError);
                        }

                        if ((uint)outParams["ReturnValue"] != 0)
                        {
                            throw new MsftException(
                                SafeFormatter.Format(
                                    OperatingSystemServiceLocalization.Culture,
                                    OperatingSystemServiceLocalization.MsftFormatError,
                                    outParams["ReturnValue"]));
                        }
                    });
        }

        /// <summary>
        /// Disables partition default drive letter i.e. new volume would not be assigned and mounted automatically.
        /// </summary>
        /// <param name="partition">Partition.</param>
        public void DisablePartitionDefaultDriveLetter(IMsftPartition partition)
        {
            // Delegates to the static overload, which sets NoDefaultDriveLetter through
            // SetAttributes on the live partition.
            ActionWithDispose(
                () => GetPartitionManagementObject(partition.Disk.DiskNumber, partition.PartitionNumber),
                DisablePartitionDefaultDriveLetter);
        }

        /// <summary>
        /// Gets removable media mount points of volumes that are not yet assigned (to C:\, or d:\, for example).
        /// </summary>
        /// <returns>Collection of mount points.</returns>
        public IEnumerable<string> GetRemovableMediaMountPoints()
        {
            // Returns a new list on each call; it is empty when no volume qualifies.
            var result = new List<string>();
            // Uses a new cimv2 wrapper rather than the cached Storage wrapper, because
            // Win32_Volume lives in that namespace. ToList lets the finally block dispose every
            // row.
            var volumes = _wmiWrapperFactory.Create(@"\root\cimv2", _retryCount, _retryTimeout).ExecuteQuery("SELECT * FROM Win32_Volume").ToList();

            try
            {
                foreach (var volume in volumes)
                {
                    // The "as string" cast turns a missing or non-string Name into null, which the
                    // check below skips. A volume whose DriveType differs from 3 is kept only when
                    // it has a non-empty Name.
                    var name = volume["Name"] as string;

                    // DriveType 3 means local disk
                    if ((uint)volume["DriveType"] != 3 && !string.IsNullOrEmpty(name))
                    {
                        result.Add(name);
                    }
                }
            }
            finally
            {
                // Runs even if a row fails mid-loop, so every queried Win32_Volume is disposed.
                foreach (var volume in volumes)
                {
                    volume.Dispose();
                }
            }

            // Names come back in the order the query returned the volumes.
            return result;
        }

        /// <summary>
        /// Each property is unboxed with a direct cast, so the provider must return exactly that
        /// type. Number must be uint, Size ulong, IsOffline and IsReadOnly bool; any other type
        /// throws InvalidCastException.
        /// </summary>
        private IMsftDisk CreateDiskInstance(ManagementObject managementObject)
        {
            uint diskNumber = (uint)managementObject["Number"];
            ulong diskSize = (ulong)managementObject["Size"];
            // BusType is unboxed as ushort first and then converted to DiskBusType, because
            // unboxing straight to the enum would require the boxed value to be that enum.
            var diskBusType = (DiskBusType)(ushort)managementObject["BusType"];
            string diskId = managementObject["ObjectId"].ToString();
            bool isOffline = (bool)managementObject["IsOffline"];
            bool isReadOnly = (bool)managementObject["IsReadOnly"];
            // Stays 0 for an online disk and for an offline disk whose OfflineReason is null. The
            // provider is only asked for the reason when the disk is offline.
            ushort offlineReason = 0;
            if (isOffline)
            {
                var reasonValue = managementObject["OfflineReason"];
                if (reasonValue != null)
                {
                    offlineReason = (ushort)reasonValue;
                }
            }

            // Passing this lets the created disk call back into this provider.
            return new MsftDisk(this, diskNumber, diskSize, diskBusType, diskId, isOffline, offlineReason, isReadOnly);
        }

        private IMsftPartition CreatePartitionInstance(ManagementObject managementObject, IMsftDisk disk)
        {
            var size = (ulong)managementObject["Size"];
            uint partitionNumber = (uint)managementObject["PartitionNumber"];
            // DriveLetter is kept as text. The check below treats an empty string or a leading NUL
            // character as "no letter". For example, "\0" has Length 1 but starts with '\0', so
            // hasDriveLetter is false; "E" gives true.
            string driveLetter = managementObject["DriveLetter"].ToString();
            object mbrType = managementObject["MbrType"];
            // MbrType and GptType may each be null, and a null becomes an empty string instead of
            // being passed on.
            string mbrTypeName = mbrType == null ? string.Empty : mbrType.ToString();
            object gptType = managementObject["GptType"];
            string gptTypeName = gptType == null ? string.Empty : gptType.ToString();

            var accessPaths = new List<string>();
            // AccessPaths is read as an Array. When it is null, the partition gets an empty list
            // rather than null.
            var accessPathsArray = managementObject["AccessPaths"] as Array;
            if (accessPathsArray != null)
            {
                accessPaths.AddRange(accessPathsArray.Cast<string>());
            }

            // A partition does not necessarily has drive letter, it may be mounted to folder.
            // For example, recovery partition may be mounted as folder which is allowed to be mounted only on NTFS partition
            bool hasDriveLetter = driveLetter.Length >= 1 && driveLetter[0] != '\0';
            // The provider's IsOffline flag is inverted to fill the partition's isOnline value.
            bool isOnline = !(bool)managementObject["IsOffline"];
            // Offset and the disk's DiskId are what GetVolumesWithDispose later uses to match this
            // partition in association rows.
            ulong offset = (ulong)managementObject["Offset"];

            return new MsftPartition(
                this,
                disk,
                size,
                partitionNumber,
                driveLetter,
                mbrTypeName,
                gptTypeName,
                accessPaths,
                hasDriveLetter,
                isOnline,
                offset);
        }

        /// <summary>
        /// Builds a volume snapshot linked to the partition it was found under. Only live objects
        /// are converted; the caller disposes them after this returns.
        /// </summary>
        private IMsftVolume CreateVolumeInstance(ManagementObject managementObject, IMsftPartition partition)
        {
            // SizeRemaining and Size are parsed from their invariant text form instead of being
            // unboxed. Any integer type the provider returns is accepted, as long as the value
            // fits in a long.
            long remainingSize = long.Parse(managementObject["SizeRemaining"].ToString(), CultureInfo.InvariantCulture);
            long size = long.Parse(managementObject["Size"].ToString(), CultureInfo.InvariantCulture);
            // DriveType is unboxed as uint and then converted to VolumeDriveType.
            var driveType = (VolumeDriveType)(uint)managementObject["DriveType"];
            string objectId = managementObject["ObjectId"].ToString();
            // A null FileSystemLabel from the provider becomes an empty string.
            string fileSystemLabel = Convert.ToString(managementObject["FileSystemLabel"], CultureInfo.InvariantCulture);

            return new MsftVolume(this, partition, remainingSize, size, driveType, objectId, fileSystemLabel);
        }

        /// <summary>
        /// The query runs before the try, so a failing query leaves nothing to dispose. If
        /// converting any row throws, all rows are still disposed and no partial result is
        /// returned. The disks returned hold only values read out before disposal.
        /// </summary>
        private static IEnumerable<IMsftDisk> GetDisksWithDispose(
            Func<IList<ManagementObject>> source,
            Func<ManagementObject, IMsftDisk> function)
        {
            IList<ManagementObject> managementObjects = source.Invoke();
            var result = new Collection<IMsftDisk>();

            try
            {
                foreach (ManagementObject managementObject in managementObjects)
                {
                    IMsftDisk item = function.Invoke(managementObject);
                    result.Add(item);
                }
            }
            finally
            {
                foreach (ManagementObject managementObject in managementObjects)
                {
                    managementObject.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Converts partition rows and gives each one its owning disk. Disks are cached in a local
        /// collection, seeded with the disk argument when it is not null. For example, rows on
        /// disks 0, 0 and 1 with a null argument cost one lookup for disk 0 and one for disk 1. The
        /// third row reuses the cached disk 0.
        /// </summary>
        private IEnumerable<IMsftPartition> GetPartitionsWithDispose(
            IMsftDisk disk,
            Func<IList<ManagementObject>> source,
            Func<ManagementObject, IMsftDisk, IMsftPartition> function)
        {
            IList<ManagementObject> managementObjects = source.Invoke();
            var result = new Collection<IMsftPartition>();

            try
            {
                var disks = new Collection<IMsftDisk>();
                if (disk != null)
                {
                    disks.Add(disk);
                }

                foreach (ManagementObject managementObject in managementObjects)
                {
                    // DiskNumber is unboxed as uint. Each row must carry it, or the cast throws
                    // and the whole call fails after disposal.
                    uint diskNumber = (uint)managementObject["DiskNumber"];
                    IMsftDisk managementDisk = disks.FirstOrDefault(d => d.DiskNumber == diskNumber);

                    if (managementDisk == null)
                    {
                        // This is a separate WMI query, made while the partition rows are still
                        // held. A disk that cannot be found throws MsftException and aborts the
                        // whole call.
                        managementDisk = GetDiskByNumber(diskNumber);
                        disks.Add(managementDisk);
                    }

                    IMsftPartition item = function.Invoke(managementObject, managementDisk);
                    result.Add(item);
                }
            }
            finally
            {
                foreach (ManagementObject managementObject in managementObjects)
                {
                    managementObject.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Keeps only the association rows that belong to the given partition. For each match, it
        /// queries the volume and converts it. Volumes that cannot be found are silently skipped,
        /// and every association row and volume object is disposed.
        /// </summary>
        private IEnumerable<IMsftVolume> GetVolumesWithDispose(
            IMsftPartition partition,
            Func<IList<ManagementObject>> source,
            Func<ManagementObject, IMsftPartition, IMsftVolume> function)
        {
            IList<ManagementObject> managementObjects = source.Invoke();
            var collection = new Collection<IMsftVolume>();

            try
            {
                foreach (ManagementObject managementObject in managementObjects)
                {
                    // The expected reference text is built from DiskId with backslashes doubled,
                    // plus the Offset, and upper-cased. For example, DiskId A\B with Offset
                    // 1048576 gives MSFT_PARTITION.DISKID="A\\B",OFFSET="1048576".
                    string partitionId = string.Format(
                                CultureInfo.InvariantCulture,
                                @"MSFT_Partition.DiskId=""{0}"",Offset=""{1}""",
                                partition.Disk.DiskId.Replace(@"\", @"\\"),
                                partition.Offset).ToUpperInvariant();

                    // Both sides are upper-cased with the invariant culture, so the Contains test
                    // ignores case.
                    if (managementObject["Partition"].ToString().ToUpperInvariant().Contains(partitionId))
                    {
                        // We have to use this hack because we can not return instances from association query
                        // Volume property of association object is string like
                        // \\<computer>\root\Microsoft\Windows\Storage:MSFT_Volume.ObjectId=”\\?\Volume{fe343a70-0c04-11e3-93fd-806e6f6e6963}\”
                        // and we have to take ObjectId value from this string and use it to query object from the provider.

                        string volumeString = managementObject["Volume"].ToString();
                        // The ObjectId is taken as all the text after this marker, with double
                        // quotes trimmed from both ends. For example, a Volume value ending in
                        // MSFT_Volume.ObjectId="abc" yields abc.
                        string objectIdMarker = "MSFT_Volume.ObjectId=";
                        int objectIdMarkerIndex = volumeString.IndexOf(objectIdMarker, StringComparison.OrdinalIgnoreCase);
                        string objectId = volumeString.Substring(objectIdMarkerIndex + objectIdMarker.Length).Trim(new[] { '\"' });
                        // The extracted ObjectId goes into the query without further escaping.
                        // SingleOrDefault gives null for no match and throws for more than one.
                        ManagementObject volume =
                            WmiWrapper.ExecuteQuery(
                                string.Format(
                                    CultureInfo.InvariantCulture,
                                    @"SELECT * FROM MSFT_Volume WHERE ObjectId=""{0}""",
                                    objectId)).SingleOrDefault();

                        // Each volume object is disposed right after conversion, separately from
                        // the association rows, which are disposed in the outer finally.
                        if (volume != null)
                        {
                            try
                            {
                                IMsftVolume item = function.Invoke(volume, partition);
                                collection.Add(item);
                            }
                            finally
                            {
                                volume.Dispose();
                            }
                        }
                    }
                }
            }
            finally
            {
                foreach (ManagementObject managementObject in managementObjects)
                {
                    managementObject.Dispose();
                }
            }

            return collection;
        }

        /// <summary>
        /// Get reloads the disk's properties from the provider before Online is invoked. Online
        /// takes no inputs; any non-zero result throws.
        /// </summary>
        private static void BringDiskOnline(ManagementObject diskObject)
        {
            diskObject.Get();
            var options = new InvokeMethodOptions(null, TimeSpan.MaxValue);
            var inParams = diskObject.GetMethodParameters("Online");
            var outParams = diskObject.InvokeMethod("Online", inParams, options);

            if (outParams == null)
            {
                throw new MsftException(OperatingSystemServiceLocalization.MsftBringDiskOnlineUnknownError);
            }

            if ((uint)outParams["ReturnValue"] != 0)
            {
                throw new MsftException(
                    SafeFormatter.Format(
                        OperatingSystemServiceLocalization.Culture,
                        OperatingSystemServiceLocalization.MsftBringDiskOnlineError,
                        outParams["ReturnValue"]));
            }
        }

        /// <summary>
        /// Sets only NoDefaultDriveLetter through SetAttributes; other attributes are not passed.
        /// Null output and non-zero codes each throw their own MsftException.
        /// </summary>
        private static void DisablePartitionDefaultDriveLetter(ManagementObject partitionObject)
        {
            var options = new InvokeMethodOptions(null, TimeSpan.MaxValue);
            var inParams = partitionObject.GetMethodParameters("SetAttributes");
            inParams["NoDefaultDriveLetter"] = true;
            var outParams = partitionObject.InvokeMethod("SetAttributes", inParams, options);

            if (outParams == null)
            {
                throw new MsftException(OperatingSystemServiceLocalization.DisableDefaultDriveLetterUnknownError);
            }

            if ((uint)outParams["ReturnValue"] != 0)
            {
                throw new MsftException(
                    SafeFormatter.Format(
                        OperatingSystemServiceLocalization.Culture,
                        OperatingSystemServiceLocalization.DisableDefaultDriveLetterErrorWithCode,
                        outParams["ReturnValue"]));
            }
        }

        /// <summary>
        /// Clears the read-only attribute through SetAttributes. It is the only attribute sent, and
        /// any non-zero code throws.
        /// </summary>
        private static void MakeDiskWritable(ManagementObject diskObject)
        {
            var options = new InvokeMethodOptions(null, TimeSpan.MaxValue);
            var inParams = diskObject.GetMethodParameters("SetAttributes");
            inParams["IsReadOnly"] = false;
            var outParams = diskObject.InvokeMethod("SetAttributes", inParams, options);

            if (outParams == null)
            {
                throw new MsftException(OperatingSystemServiceLocalization.MsftMakeDiskWritableUnknownError);
            }

            if ((uint)outParams["ReturnValue"] != 0)
            {
                throw new MsftException(
                    SafeFormatter.Format(
                        OperatingSystemServiceLocalization.Culture,
                        OperatingSystemServiceLocalization.MsftMakeDiskWritableError,
                        outParams["ReturnValue"]));
            }
        }

        /// <summary>
        /// Invokes the provider's Refresh method with its default inputs. It has the same null and
        /// non-zero checks as the other helpers.
        /// </summary>
        private static void RefreshDisk(ManagementObject diskObject)
        {
            var options = new InvokeMethodOptions(null, TimeSpan.MaxValue);
            var inParams = diskObject.GetMethodParameters("Refresh");
            var outParams = diskObject.InvokeMethod("Refresh", inParams, options);

            if (outParams == null)
            {
                throw new MsftException(OperatingSystemServiceLocalization.MsftRefreshDiskUnknownError);
            }

            if ((uint)outParams["ReturnValue"] != 0)
            {
                throw new MsftException(
                    SafeFormatter.Format(
                        OperatingSystemServiceLocalization.Culture,
                        OperatingSystemServiceLocalization.MsftRefreshDiskError,
                        outParams["ReturnValue"]));
            }
        }

        /// <summary>
        /// PartitionStyle.GPT is sent as 2 and every other style as 1. Both 0 and 41001 count as
        /// success, so initializing can pass even when the provider reports that non-zero code.
        /// </summary>
        private static void InitializeDisk(ManagementObject diskObject, PartitionStyle partitionStyle)
        {
            var options = new InvokeMethodOptions(null, TimeSpan.MaxValue);
            var inParams = diskObject.GetMethodParameters("Initialize");
            inParams["PartitionStyle"] = partitionStyle == PartitionStyle.GPT ? 2 : 1;
            var outParams = diskObject.InvokeMethod("Initialize", inParams, options);

            if (outParams == null)
            {
                throw new MsftException(OperatingSystemServiceLocalization.MsftDiskInitializationUnknownError);
            }

            // 41001 is success for initialization
            if ((uint)outParams["ReturnValue"] != 0 && (uint)outParams["ReturnValue"] != 41001)
            {
                throw new MsftException(
                    SafeFormatter.Format(
                        OperatingSystemServiceLocalization.Culture,
                        OperatingSystemServiceLocalization.MsftDiskInitializationError,
                        outParams["ReturnValue"]));
            }
        }

        /// <summary>
        /// RemoveData and RemoveOEM are both set to true, so the Clear call removes data and OEM
        /// partitions as well. Only 0 is accepted.
        /// </summary>
        private static void ClearDisk(ManagementObject diskObject)
        {
            var options = new InvokeMethodOptions(null, TimeSpan.MaxValue);
            var inParams = diskObject.GetMethodParameters("Clear");
            inParams["RemoveData"] = true;
            inParams["RemoveOEM"] = true;
            var outParams = diskObject.InvokeMethod("Clear", inParams, options);

            if (outParams == null)
            {
                throw new MsftException(OperatingSystemServiceLocalization.MsftClearDiskUnknownError);
            }

            if ((uint)outParams["ReturnValue"] != 0)
            {
                throw new MsftException(
                    SafeFormatter.Format(
                        OperatingSystemServiceLocalization.Culture,
                        OperatingSystemServiceLocalization.MsftClearDiskError,
                        outParams["ReturnValue"]));
            }
        }

        /// <summary>
        /// When useMaximumDiskSize is true, UseMaximumSize is sent and size is ignored; otherwise
        /// Size is sent. IsActive is only sent when makeActive is true, so false leaves it at the
        /// provider's default. The method fails separately on null output, a non-zero code, a null
        /// CreatedPartition, or a CreatedPartition that is not a ManagementBaseObject.
        /// </summary>
        private ManagementObject CreatePartitionOnDisk(ManagementObject diskObject, ulong size, bool useMaximumDiskSize, bool makeActive)
        {
            var options = new InvokeMethodOptions(null, TimeSpan.MaxValue);
            var inParams = diskObject.GetMethodParameters("CreatePartition");

            if (useMaximumDiskSize)
            {
                inParams["UseMaximumSize"] = true;
            }
            else
            {
                inParams["Size"] = size;
            }

            if (makeActive)
            {
                inParams["IsActive"] = true;
            }

            var outParams = diskObject.InvokeMethod("CreatePartition", inParams, options);

            if (outParams == null)
            {
                throw new MsftException(OperatingSystemServiceLocalization.MsftCreatePartitionUnknownError);
            }

            if ((uint)outParams["ReturnValue"] != 0)
            {
                throw new MsftException(
                    SafeFormatter.Format(
                        OperatingSystemServiceLocalization.Culture,
                        OperatingSystemServiceLocalization.MsftCreatePartitionError,
                        outParams["ReturnValue"]));
            }

            if (outParams["CreatedPartition"] == null)
            {
                throw new MsftException(OperatingSystemServiceLocalization.MsftCreatePartitionIsNullError);
            }

            // The created partition comes back as an embedded ManagementBaseObject. It is queried
            // again by __PATH so the caller gets a ManagementObject like every other lookup in
            // this class.
            var partition = outParams["CreatedPartition"] as ManagementBaseObject;

            if (partition == null)
            {
                throw new MsftException(
                    SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, 
                        OperatingSystemServiceLocalization.MsftNewPartitionCastError, 
                        outParams["CreatedPartition"].GetType()));
            }

            // Backslashes are doubled because WQL string literals treat a backslash as an escape.
            // For example, A\B becomes A\\B.
            string partitionPath = partition.SystemProperties["__PATH"].Value.ToString().Replace(@"\", @"\\");

            string query = string.Format(
                CultureInfo.InvariantCulture,
                "SELECT * FROM MSFT_Partition WHERE __PATH='{0}'",
                partitionPath);

            // FirstOrDefault is used here, so more than one row would not throw. The caller owns
            // the returned object and must dispose it.
            ManagementObject partitionNewObject = WmiWrapper.ExecuteQuery(query).FirstOrDefault();

            if (partitionNewObject == null)
            {
                throw new MsftException(OperatingSystemServiceLocalization.MsftNewPartitionNotFoundError);
            }

            return partitionNewObject;
        }

        /// <summary>
        /// Works like GetDiskByNumber but returns the live ManagementObject for invoking methods.
        /// Callers dispose it, which ActionWithDispose and CreatePartition both do.
        /// </summary>
        private ManagementObject GetDiskManagementObject(uint diskNumber)
        {
            string query = string.Format(
                CultureInfo.InvariantCulture,
                "SELECT * FROM MSFT_Disk WHERE Number={0}",
                diskNumber);

            var result = WmiWrapper.ExecuteQuery(query).SingleOrDefault();

            if (result == null)
            {
                _logger.Debug("Disk with number {0} was not found", diskNumber);
                throw new MsftException(SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.MsftDiskNotFoundError, diskNumber));
            }

            return result;
        }

        /// <summary>
        /// Looks up a partition by disk number and partition number together. Zero rows throw
        /// MsftException, and more than one row makes SingleOrDefault throw.
        /// </summary>
        private ManagementObject GetPartitionManagementObject(uint diskNumber, uint partitionNumber)
        {
            string query = string.Format(
                CultureInfo.InvariantCulture,
                "SELECT * FROM MSFT_Partition WHERE DiskNumber={0} AND PartitionNumber={1}",
                diskNumber,
                partitionNumber);

            var result = WmiWrapper.ExecuteQuery(query).SingleOrDefault();

            if (result == null)
            {
                _logger.Debug("Partition with number {0} was not found on disk {1}", partitionNumber, diskNumber);

                throw new MsftException(
                    SafeFormatter.Format(
                        OperatingSystemServiceLocalization.Culture,
                        OperatingSystemServiceLocalization.PartitionWithNumberNotFound,
                        partitionNumber,
                        diskNumber));
            }

            return result;
        }

        /// <summary>
        /// A new cimv2 wrapper is created on each call. The volume's ObjectId is matched against
        /// Win32_Volume's DeviceId, with backslashes doubled for the WQL literal.
        /// </summary>
        private ManagementObject GetVolumeManagementObject(string objectId)
        {
            IWmiWrapper wrapper = _wmiWrapperFactory.Create(@"\root\cimv2", _retryCount, _retryTimeout);
            string objectIdInQuery = objectId.Replace(@"\", @"\\");

            string query = string.Format(
                CultureInfo.InvariantCulture,
                "SELECT * FROM Win32_Volume WHERE DeviceId='{0}'",
                objectIdInQuery);

            var result = wrapper.ExecuteQuery(query).SingleOrDefault();

            if (result == null)
            {
                // The message shows the escaped form of the id, the same text that was put into
                // the query.
                throw new MsftException(
                    SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.MsftVolumeNotFoundError, objectIdInQuery));
            }

            return result;
        }

        /// <summary>
        /// The lookup runs before the try, so if it throws there is nothing to dispose. Any
        /// exception from the action still propagates, but only after the object is disposed.
        /// </summary>
        private static void ActionWithDispose(Func<ManagementObject> source, Action<ManagementObject> action)
        {
            ManagementObject managementObject = source.Invoke();

            try
            {
                action.Invoke(managementObject);
            }
            finally
            {
                managementObject.Dispose();
            }
        }

        /// <summary>
        /// The result is computed before disposal, so it must not depend on the live object
        /// afterwards. AssignPartitionDriveLetter returns a string copied out first, for this
        /// reason.
        /// </summary>
        private static T FunctionWithDispose<T>(Func<ManagementObject> source, Func<ManagementObject, T> func)
        {
            ManagementObject managementObject = source.Invoke();

            try
            {
                return func.Invoke(managementObject);
            }
            finally
            {
                managementObject.Dispose();
            }
        }
    }
}
