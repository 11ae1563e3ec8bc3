/*
 * Reads disks, partitions and volumes through WMI and runs their storage methods, such as Online,
 * Initialize, Clear, CreatePartition, AddAccessPath, RemoveAccessPath, SetAttributes and Format.
 * Most work goes through the Windows Storage namespace, and Win32_Volume and Win32_DiskDrive
 * lookups use cimv2. Query rows are copied into IMsftDisk, IMsftPartition and IMsftVolume
 * snapshots by the Create*Instance methods, each of which passes this provider to the new object.
 * The fetched ManagementObjects are disposed by the *WithDispose helpers or by try/finally blocks
 * once their values are copied out. Partition listing resolves each partition's disk by number and
 * caches it for the rest of that call. A WMI method that gives no result or returns a nonzero code
 * surfaces as an MsftException with a localized message.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Management;
using Replay.Common.Contracts.Appliance;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.OperatingSystem;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Common.Implementation.Storage.StorageMsftWmi
{
    /// <summary>
    /// Keeps one lazily created wrapper for the storage namespace; each method that needs cimv2
    /// creates a new wrapper on each call and does not store it.
    /// </summary>
    public sealed class MsftStorageObjectsProvider : IMsftStorageObjectsProvider
    {
        /// <summary>
        /// Uppercase fragments matched against a partition's DiskId when its disk number cannot be
        /// resolved. A match makes GetPartitionsWithDispose skip that partition instead of
        /// rethrowing. The DiskId is uppercased before matching, so these entries must stay
        /// uppercase.
        /// </summary>
        private static readonly IEnumerable<string> _knownSystemDisksToIgnore = new List<string>() { "PROD_REPLAY_SNAPSHOT", "PROD_VIRTUAL_DISK" };
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Passed unchanged to each wrapper the factory creates, for both the storage namespace and
        /// cimv2.
        /// </summary>
        private readonly uint _retryCount;
        private readonly TimeSpan _retryTimeout;
        private readonly IWmiWrapperFactory _wmiWrapperFactory;
        /// <summary>
        /// Stays null until WmiWrapper is first read, then is reused for the provider's lifetime.
        /// </summary>
        private IWmiWrapper _wmiWrapper = null;

        public MsftStorageObjectsProvider(IWmiWrapperFactory wmiWrapperFactory, uint retryCount, TimeSpan retryTimeout)
        {
            _wmiWrapperFactory = wmiWrapperFactory;
            _retryCount = retryCount;
            _retryTimeout = retryTimeout;
        }

        /// <summary>
        /// Defaults to 3 retries and a 3-minute timeout, which reach the factory exactly as in the
        /// other constructor.
        /// </summary>
        public MsftStorageObjectsProvider(IWmiWrapperFactory wmiWrapperFactory)
        {
            _wmiWrapperFactory = wmiWrapperFactory;
            _retryCount = 3;
            _retryTimeout = TimeSpan.FromMinutes(3);
        }

        /// <summary>
        /// Binds to the storage namespace on first access, so constructing the provider does no WMI
        /// work. Win32_* queries do not use this wrapper.
        /// </summary>
        private IWmiWrapper WmiWrapper => _wmiWrapper ?? (_wmiWrapper = _wmiWrapperFactory.Create(@"\root\Microsoft\Windows\Storage", _retryCount, _retryTimeout));

        #region IMsftStorageObjectsProvider implementation

        public IEnumerable<IMsftDisk> GetAllDisks()
        {
            // ToList materializes every MSFT_Disk row before conversion so they can all be
            // disposed afterward. CreateDiskInstance also runs a cimv2 query for each disk, so the
            // cost grows with the disk count.
            return GetDisksWithDispose(() => WmiWrapper.ExecuteQuery("SELECT * FROM MSFT_Disk").ToList(), CreateDiskInstance);
        }

        public IMsftDisk GetDiskByNumber(uint diskNumber)
        {
            // With diskNumber 3 the query reads SELECT * FROM MSFT_Disk WHERE Number=3. The
            // invariant culture keeps digit grouping and culture-specific digits out of the
            // number.
            string query = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM MSFT_Disk WHERE Number={0}", diskNumber);

            // SingleOrDefault throws if more than one row matches. Zero matches yields null, which
            // leads to the exception below.
            IMsftDisk disk = GetDisksWithDispose(() => WmiWrapper.ExecuteQuery(query).ToList(), CreateDiskInstance).SingleOrDefault();

            if (disk == null)
            {
                _logger.Debug("Disk with number {0} was not found", diskNumber);
                // GetPartitionsWithDispose catches this MsftException to decide whether a disk's
                // partitions may be skipped.
                string errorMessage = SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.MsftDiskNotFoundError, diskNumber);
                throw new MsftException(errorMessage);
            }

            return disk;
        }

        public IMsftDisk GetDiskByPhysicalPath(string physicalPath)
        {
            // WQL string literals need backslashes doubled and single quotes escaped, so
            // \\.\PHYSICALDRIVE1 becomes \\\\.\\PHYSICALDRIVE1 before it is placed inside the
            // quoted DeviceId filter. A null physicalPath throws here.
            physicalPath = physicalPath.Replace("\\", "\\\\").Replace("'", "\\'");
            IMsftDisk result = null;

            // The Win32_DiskDrive Index from cimv2 is used as the MSFT_Disk Number in a second
            // query in the storage namespace. If either lookup finds nothing, an MsftException
            // propagates and nothing is returned.
            ActionWithDispose(
                () => GetWin32DiskDriveManagementObject(physicalPath),
                diskDrive =>
                {
                    // The Index value is unboxed straight to uint, so it must arrive boxed as
                    // exactly that type.
                    var diskNumber = (uint)diskDrive["Index"];
                    result = GetDiskByNumber(diskNumber);
                });

            return result;
        }

        public IEnumerable<IMsftPartition> GetAllPartitions()
        {
            string query = "SELECT * FROM MSFT_Partition";

            // A null disk leaves the per-call disk cache empty, so each distinct DiskNumber among
            // the partitions costs one GetDiskByNumber query.
            return GetPartitionsWithDispose(null, () => WmiWrapper.ExecuteQuery(query).ToList(), CreatePartitionInstance);
        }

        public IEnumerable<IMsftPartition> GetBootablePartitions()
        {
            // Keeps partitions flagged active or boot. Hidden ones are still dropped later during
            // conversion.
            string query = "SELECT * FROM MSFT_Partition WHERE IsActive=true OR IsBoot=true";

            return GetPartitionsWithDispose(null, () => WmiWrapper.ExecuteQuery(query).ToList(), CreatePartitionInstance);
        }

        public IEnumerable<IMsftPartition> GetAllOnlinePartitions()
        {
            // Offline partitions are filtered out by WQL rather than in memory.
            string query = "SELECT * FROM MSFT_Partition WHERE IsOffline=False";

            return GetPartitionsWithDispose(null, () => WmiWrapper.ExecuteQuery(query).ToList(), CreatePartitionInstance);
        }

        public IEnumerable<IMsftPartition> GetOnlinePartitionsOnDisk(IMsftDisk disk)
        {
            // The DiskNumber of the supplied disk restricts the query to that disk.
            string query = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM MSFT_Partition WHERE DiskNumber={0} AND IsOffline=False", disk.DiskNumber);

            // Passing the disk seeds the cache, so every partition found reuses this instance
            // instead of querying MSFT_Disk again.
            return GetPartitionsWithDispose(disk, () => WmiWrapper.ExecuteQuery(query).ToList(), CreatePartitionInstance);
        }

        public IEnumerable<IMsftVolume> GetVolumesOnPartition(IMsftPartition partition)
        {
            // The whole MSFT_PartitionToVolume association is read and then filtered in memory by
            // GetVolumesWithDispose. The result holds at most one volume.
            string query = "SELECT * FROM MSFT_PartitionToVolume";

            return GetVolumesWithDispose(partition, () => WmiWrapper.ExecuteQuery(query).ToList(), CreateVolumeInstance);
        }

        /// <summary>
        /// Creates a partition on a live disk object fetched by number, optionally preparing the
        /// disk first. The new partition is wrapped with the caller's IMsftDisk rather than a fresh
        /// disk lookup, so its disk snapshot may predate the initialization.
        /// </summary>
        public IMsftPartition CreatePartition(IMsftDisk disk,
            bool initialize,
            PartitionStyle partitionStyle,
            ulong size,
            bool useMaximumDiskSize,
            bool makeActive)
        {
            string query = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM MSFT_Disk WHERE Number={0}", disk.DiskNumber);

            // Queries the disk again by number instead of trusting the IMsftDisk snapshot, so the
            // WMI methods act on a current object.
            ManagementObject diskObject = WmiWrapper.ExecuteQuery(query).SingleOrDefault();

            if (diskObject == null)
            {
                _logger.Debug("Disk with number {0} was not found", disk.DiskNumber);
                string errorMessage = SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.MsftDiskNotFoundError, disk.DiskNumber);
                throw new MsftException(errorMessage);
            }

            try
            {
                // The order matters. Online comes first so the disk accepts changes. The first
                // Initialize may get 41001, which InitializeDisk accepts. Clear with RemoveData
                // wipes existing partitions and leaves the disk uninitialized. The second
                // Initialize sets the requested style before CreatePartition runs.
                if (initialize)
                {
                    BringDiskOnline(diskObject);
                    InitializeDisk(diskObject, partitionStyle);
                    ClearDisk(diskObject);
                    InitializeDisk(diskObject, partitionStyle);
                }

                // The new partition object is disposed once its values are copied into the
                // IMsftPartition. The outer finally disposes the disk object even when any step
                // throws.
                ManagementObject newPartition = CreatePartitionOnDisk(diskObject, size, useMaximumDiskSize, makeActive);
                try
                {
                    return CreatePartitionInstance(newPartition, disk);
                }
                finally
                {
                    newPartition.Dispose();
                }
            }
            finally
            {
                diskObject.Dispose();
            }
        }

        /// <summary>
        /// Looks the disk up again by number and initializes it with the requested style. A disk
        /// that is already initialized (41001) passes without error.
        /// </summary>
        public void InitializeDisk(IMsftDisk disk, PartitionStyle partitionStyle)
        {
            string query = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM MSFT_Disk WHERE Number={0}", disk.DiskNumber);

            ManagementObject diskObject = WmiWrapper.ExecuteQuery(query).SingleOrDefault();

            if (diskObject == null)
            {
                _logger.Debug("Disk with number {0} was not found", disk.DiskNumber);
                string errorMessage = SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.MsftDiskNotFoundError, disk.DiskNumber);
                throw new MsftException(errorMessage);
            }

            try
            {
                InitializeDisk(diskObject, partitionStyle);
            }
            finally
            {
                diskObject.Dispose();
            }
        }

        public IMsftPartition CreatePartition(IMsftDisk disk, ulong size)
        {
            // Same lookup and not-found handling as the other disk methods.
            string query = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM MSFT_Disk WHERE Number={0}", disk.DiskNumber);

            ManagementObject diskObject = WmiWrapper.ExecuteQuery(query).SingleOrDefault();

            if (diskObject == null)
            {
                _logger.Debug("Disk with number {0} was not found", disk.DiskNumber);
                string errorMessage = SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.MsftDiskNotFoundError, disk.DiskNumber);
                throw new MsftException(errorMessage);
            }

            try
            {
                // A size of 0 switches to UseMaximumSize, so CreatePartition(disk, 0) asks for the
                // maximum size instead of a zero-byte partition. The partition is never made
                // active here.
                ManagementObject newPartition = CreatePartitionOnDisk(diskObject, size, size == 0, false);
                try
                {
                    return CreatePartitionInstance(newPartition, disk);
                }
                finally
                {
                    newPartition.Dispose();
                }
            }
            finally
            {
                diskObject.Dispose();
            }
        }

        public void BringDiskOnline(IMsftDisk disk)
        {
            // This method and the next two each look the disk up again by number and dispose it
            // after the matching private helper runs. A missing disk throws from
            // GetDiskManagementObject before the helper is called.
            ActionWithDispose(() => GetDiskManagementObject(disk.DiskNumber), BringDiskOnline);
        }

        public void MakeDiskWritable(IMsftDisk disk)
        {
            ActionWithDispose(() => GetDiskManagementObject(disk.DiskNumber), MakeDiskWritable);
        }

        public void RefreshDisk(IMsftDisk disk)
        {
            ActionWithDispose(() => GetDiskManagementObject(disk.DiskNumber), RefreshDisk);
        }

        public void BringPartitionOnline(IMsftPartition partition)
        {
            // The partition is found again by disk number and partition number, and the live
            // object is disposed after Online returns or throws.
            ActionWithDispose(
                () => GetPartitionManagementObject(partition.Disk.DiskNumber, partition.PartitionNumber),
                m =>
                {
                    // TimeSpan.MaxValue as the timeout lets the Online call wait with no
                    // client-side limit; the other method calls here use the same option.
                    var options = new InvokeMethodOptions(null, TimeSpan.MaxValue);

                    ManagementBaseObject methodParams = m.GetMethodParameters("Online");

                    ManagementBaseObject results = m.InvokeMethod("Online", methodParams, options);
                    if (results == null)
                    {
                        throw new MsftException(OperatingSystemServiceLocalization.MsftBringPartitionOnlineUnknownError);
                    }

                    // ReturnValue is unboxed as uint. Zero is success, and any other code is
                    // placed in the localized message.
                    if ((uint)results["ReturnValue"] != 0)
                    {
                        string errorMessage = string.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.MsftBringPartitionOnlineError, results["ReturnValue"]);
                        throw new MsftException(errorMessage);
                    }
                });
        }

        public void AddPartitionAccessPath(IMsftPartition partition, string accessPath)
        {
            ActionWithDispose(
                () => GetPartitionManagementObject(partition.Disk.DiskNumber, partition.PartitionNumber),
                m =>
                {
                    var options = new InvokeMethodOptions(null, TimeSpan.MaxValue);

                    ManagementBaseObject methodParams = m.GetMethodParameters("AddAccessPath");
                    // Only AccessPath is set. AssignPartitionDriveLetter uses the same method with
                    // AssignDriveLetter instead.
                    methodParams["AccessPath"] = accessPath;

                    ManagementBaseObject results = m.InvokeMethod("AddAccessPath", methodParams, options);
                    if (results == null)
                    {
                        throw new MsftException(OperatingSystemServiceLocalization.MsftAddAccessPathUnknownError);
                    }

                    if ((uint)results["ReturnValue"] != 0)
                    {
                        string errorMessage = SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.MsftAddAccessPathError, results["ReturnValue"]);
                        throw new MsftException(errorMessage);
                    }
                });
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It is taken care of")]
        public void RemovePartitionAccessPath(IMsftPartition partition, string accessPath)
        {
            ActionWithDispose(
                () => GetPartitionManagementObject(partition.Disk.DiskNumber, partition.PartitionNumber),
                m =>
                {
                    var options = new InvokeMethodOptions(null, TimeSpan.MaxValue);

                    ManagementBaseObject methodParams = m.GetMethodParameters("RemoveAccessPath");
                    methodParams["AccessPath"] = accessPath;

                    // RemoveAccessPath is invoked at most twice with the same parameters.
                    // resultCode keeps the last code for the final error message.
                    const int tryCount = 2;
                    int currentTry = 0;
                    uint resultCode = 0;

                    while (currentTry < tryCount)
                    {
                        currentTry++;

                        // Each try calls the method again on the same ManagementObject, which is
                        // refreshed by Get between tries whenever the call fails.
                        ManagementBaseObject results = m.InvokeMethod("RemoveAccessPath", methodParams, options);
                        if (results == null)
                        {
                            string message = SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.MsftRemoveAccessPathUnknownError, accessPath);
                            throw new MsftException(message);
                        }

                        // Unboxed as uint. Only 0 and 42007 end the loop at once.
                        resultCode = (uint)results["ReturnValue"];
                        if (resultCode == 0 || resultCode == 42007) // The path is not assigned to this volume
                        {
                            return;
                        }

                        _logger.Debug("Remove access path did not complete successfully. Trying to analyze the existing paths. Result code: {0}", resultCode);

                        // The problem we are tackling here is that even if the RemoveAccessPath method returned an error code, the operation may be actually completed
                        // So after an error, we try to analyze the existing access paths to make sure it is still not there, although the operation result was not success
                        try
                        {
                            // Get reloads the partition from WMI, so AccessPaths reflects the
                            // current state rather than the values loaded when the object was
                            // first queried.
                            m.Get();

                            var existingAccessPaths = m["AccessPaths"] as String[];

                            // The comparison ignores case, so C:\Mount\ and c:\mount\ count as the
                            // same path. A null AccessPaths array counts as already removed.
                            if (existingAccessPaths != null && existingAccessPaths.Any(ap => string.Equals(ap, accessPath, StringComparison.OrdinalIgnoreCase)))
                            {
                                _logger.Warn("Access path {0} was not removed. A re-try is required", accessPath);
                                continue;
                            }

                            _logger.Debug("Despite the result code, the path {0} had been removed successfully", accessPath);
                        }
                        catch (Exception e)
                        {
                            // A failed refresh is treated like a path that is still present: the
                            // loop goes on to its next try, and after the second try the error
                            // below is thrown.
                            _logger.WarnException(e, "Failed to refresh the partition management object");

                            continue;
                        }

                        // Reached only when the refresh shows the path gone, which counts as
                        // success despite the nonzero code.
                        return;
                    }

                    // Reached after both tries either left the path in AccessPaths or could not
                    // refresh. For example, code X on try one, path still present, code Y on try
                    // two, refresh fails: the thrown message carries Y.
                    _logger.Warn("Can not remove partition access path. Disk number: {0}, partition number {1}, access path: {2}",
                        partition.Disk.DiskNumber,
                        partition.PartitionNumber,
                        accessPath);

                    string errorMessage = SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.MsftRemoveAccessPathError, accessPath, resultCode);
                    throw new MsftException(errorMessage);
                });
        }

        public string AssignPartitionDriveLetter(IMsftPartition partition)
        {
            // Returns the letter WMI picked rather than one the caller chose.
            return FunctionWithDispose(() => GetPartitionManagementObject(partition.Disk.DiskNumber, partition.PartitionNumber), m =>
            {
                var options = new InvokeMethodOptions(null, TimeSpan.MaxValue);

                ManagementBaseObject methodParams = m.GetMethodParameters("AddAccessPath");
                // AssignDriveLetter asks WMI to pick a letter. The method's output is checked only
                // for its return code and is not read for the letter.
                methodParams["AssignDriveLetter"] = true;

                ManagementBaseObject results = m.InvokeMethod("AddAccessPath", methodParams, options);
                if (results == null)
                {
                    throw new MsftException(OperatingSystemServiceLocalization.MsftAssignLetterUnknownError);
                }

                if ((uint)results["ReturnValue"] != 0)
                {
                    string res = SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.MsftAssignLetterError, results["ReturnValue"]);
                    throw new MsftException(res);
                }

                // Reloads the partition's properties, since DriveLetter still holds the value read
                // before AddAccessPath.
                m.Get();

                // The letter comes back as a one-character string produced by ToString.
                return m["DriveLetter"].ToString();
            });
        }

        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "MSFTVolume", Justification = "The spelling is correct")]
        public void FormatVolume(IMsftVolume volume, string label)
        {
            // Defaults the file system to NTFS.
            FormatVolume(volume, label, "NTFS");
        }

        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "MSFTVolume", Justification = "The spelling is correct")]
        public void FormatVolume(IMsftVolume volume, string label, string fileSystem)
        {
            // By default using MSFT_Volume WMI instance. Proper Win32_Volume is preferred but it takes longer since we have to refresh the disks and partitions
            var useWin32VolumeFormat = false;
            // Formats in two stages. The MSFT_Volume Format runs first, and the Win32_Volume
            // Format in cimv2 runs only if that call returns no output parameters. A nonzero
            // return from the first stage throws and skips the fallback.
            ActionWithDispose(
                () => GetMtfsVolumeManagementObject(volume.ObjectId),
                m =>
                {
                    // Invariant culture here because this text only goes to the debug log.
                    string formatDetails = SafeFormatter.Format(
                        CultureInfo.InvariantCulture,
                        "Try to perform format by using the MSFT_Volume WMI instance.\n\tDisk number: {0}\n\tPartition number: {1}\n\tVolume label: {2}",
                        volume.Partition.Disk.DiskNumber,
                        volume.Partition.PartitionNumber,
                        label);

                    _logger.Debug(formatDetails);

                    ManagementBaseObject methodParams = m.GetMethodParameters("Format");

                    methodParams["FileSystem"] = fileSystem;
                    // Full=false gives a quick format, matching QuickFormat=true in the fallback.
                    // Force and the label are passed as given.
                    methodParams["Full"] = false;
                    methodParams["Force"] = true;
                    methodParams["FileSystemLabel"] = label;

                    // Null options means this call uses the default InvokeMethodOptions, unlike
                    // the fallback, which sets a TimeSpan.MaxValue timeout.
                    ManagementBaseObject outParams = m.InvokeMethod("Format", methodParams, null);

                    if (outParams == null)
                    {
                        _logger.Debug("No expected result of the format method of the MSFT_Volume instance. So try to use the Win32_Volume instance");
                        // Only sets the flag. The second stage runs after this object has been
                        // disposed, so the two volume objects are never held at the same time.
                        useWin32VolumeFormat = true;
                    }
                    else if ((uint)outParams["ReturnValue"] != 0)
                    {
                        // See https://msdn.microsoft.com/en-us/library/windows/desktop/hh830443(v=vs.85).aspx for the possible error codes

                        string message = SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.MsftFormatError, outParams["ReturnValue"]);
                        throw new MsftException(message);
                    }
                });

            // Read after the first ActionWithDispose returns, because the lambda assigns the
            // captured local.
            if (useWin32VolumeFormat)
            {
                // The cimv2 volume is found by DeviceId using the volume's GUID name, which
                // GetWin32VolumeManagementObject escapes for WQL.
                ActionWithDispose(
                    () => GetWin32VolumeManagementObject(volume.VolumeGuidName),
                    m =>
                    {
                        string formatDetails = SafeFormatter.Format(
                            CultureInfo.InvariantCulture,
                            "Try to perform format by using the Win32_Volume WMI instance.\n\tDisk number: {0}\n\tPartition number: {1}\n\tVolume label: {2}",
                            volume.Partition.Disk.DiskNumber,
                            volume.Partition.PartitionNumber,
                            label);

                        _logger.Debug(formatDetails);

                        var invokeMethodOptions = new InvokeMethodOptions(null, TimeSpan.MaxValue);

                        ManagementBaseObject methodParams = m.GetMethodParameters("Format");

                        methodParams["QuickFormat"] = true;
                        methodParams["Label"] = label;
                        methodParams["FileSystem"] = fileSystem;

                        ManagementBaseObject results = m.InvokeMethod("Format", methodParams, invokeMethodOptions);

                        if (results == null)
                        {
                            throw new MsftException(OperatingSystemServiceLocalization.MsftFormatUnknownError);
                        }

                        if ((uint)results["ReturnValue"] != 0)
                        {
                            // See https://msdn.microsoft.com/en-us/library/windows/desktop/aa393435(v=vs.85).aspx for the possible error codes
                            string message = SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.MsftFormatError, results["ReturnValue"]);
                            throw new MsftException(message);
                        }
                    });
            }
        }

        public void DisablePartitionDefaultDriveLetter(IMsftPartition partition)
        {
            // The partition is fetched again by disk and partition number, and the private helper
            // sets NoDefaultDriveLetter on it.
            ActionWithDispose(
                () => GetPartitionManagementObject(partition.Disk.DiskNumber, partition.PartitionNumber),
                DisablePartitionDefaultDriveLetter);
        }

        /// <summary>
        /// Returns the Name of every Win32_Volume except CD-ROM volumes and volumes with an empty
        /// or missing name. Other drive types, fixed disks included, are kept.
        /// </summary>
        public IEnumerable<string> GetRemovableMediaMountPoints()
        {
            List<string> result = new List<string>();

            // A new cimv2 wrapper is created on each call; _wmiWrapper stays bound to the storage
            // namespace.
            IWmiWrapper wmiWrapper = _wmiWrapperFactory.Create(@"\root\cimv2", _retryCount, _retryTimeout);

            List<ManagementObject> manageObjectsList = wmiWrapper.ExecuteQuery("SELECT * FROM Win32_Volume").ToList();
            try
            {
                foreach (ManagementObject mo in manageObjectsList)
                {
                    string pathName = mo["Name"] as string;
                    // DriveType is unboxed as uint and cast to VolumeDriveType, so the enum's
                    // numbers must match those Win32_Volume reports.
                    VolumeDriveType driveType = (VolumeDriveType)(uint)mo["DriveType"];

                    // We are not interested in CD drives
                    if (driveType == VolumeDriveType.CDRom)
                    {
                        continue;
                    }

                    // Skip volumes that have no path name
                    if (string.IsNullOrEmpty(pathName))
                    {
                        continue;
                    }

                    result.Add(pathName);
                }
            }
            finally
            {
                // All rows are disposed even if reading one of them throws, so partial results are
                // never returned.
                foreach (ManagementObject mo in manageObjectsList)
                {
                    mo.Dispose();
                }
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Copies MSFT_Disk properties into an MsftDisk snapshot, then adds the SCSI bus and target
        /// id from a separate cimv2 query keyed by the same number. Only the object's path string
        /// is kept, not the ManagementObject.
        /// </summary>
        private IMsftDisk CreateDiskInstance(ManagementObject managementObject)
        {
            uint number = (uint)managementObject["Number"];
            ulong size = (ulong)managementObject["Size"];
            var busType = (DiskBusType)((ushort)managementObject["BusType"]);
            string objectId = managementObject["ObjectId"].ToString();

            bool isOffline = (bool)managementObject["IsOffline"];

            // OfflineReason is read only for offline disks. It stays 0 for online disks and when
            // WMI reports null.
            ushort offlineReason = 0;
            if (isOffline)
            {
                object offlineReasonObject = managementObject["OfflineReason"];
                if (offlineReasonObject != null)
                {
                    offlineReason = (ushort)offlineReasonObject;
                }
            }

            bool isReadOnly = (bool)managementObject["IsReadOnly"];
            bool isSystem = (bool)managementObject["IsSystem"];

            // FriendlyName, Model and UniqueId go through ToString and throw if WMI reports null.
            // SerialNumber, Guid and Location use as string and may come through as null.
            string friendlyName = managementObject["FriendlyName"].ToString();
            string model = managementObject["Model"].ToString();
            string uniqueId = managementObject["UniqueId"].ToString();
            string serialNumber = managementObject["SerialNumber"] as string;
            string guid = managementObject["Guid"] as string;
            string location = managementObject["Location"] as string;

            object signatureObject = managementObject["Signature"];
            // A null Signature becomes 0.
            uint signature = 0;
            if (signatureObject != null)
            {
                signature = (uint)signatureObject;
            }

            // Both values stay 0 when cimv2 has no Win32_DiskDrive with this Index.
            ScsiBusAndTargetId scsiBusAndTargetId = GetDiskBusAndTargetId(number);
            uint scsiBus = scsiBusAndTargetId.Bus;
            uint scsiTargetId = scsiBusAndTargetId.TargetId;

            return new MsftDisk(this, managementObject.Path.Path, number, size, busType, objectId, isOffline, offlineReason, isReadOnly, friendlyName, model, uniqueId, serialNumber, guid, location, isSystem, signature, scsiBus, scsiTargetId);
        }

        /// <summary>
        /// Builds an MsftPartition snapshot linked to the given disk, which the caller must resolve
        /// first. Only the object's path string is kept.
        /// </summary>
        private IMsftPartition CreatePartitionInstance(ManagementObject managementObject, IMsftDisk disk)
        {
            ulong partitionSize = (ulong)managementObject["Size"];
            uint partitionNumber = (uint)managementObject["PartitionNumber"];
            var driveLetterString = managementObject["DriveLetter"].ToString();
            object mbrTypeObject = managementObject["MbrType"];
            // A missing MbrType or GptType becomes an empty string rather than null.
            var mbrType = mbrTypeObject == null ? string.Empty : mbrTypeObject.ToString();
            object gptTypeObject = managementObject["GptType"];
            var gptType = gptTypeObject == null ? string.Empty : gptTypeObject.ToString();
            if (!string.IsNullOrEmpty(gptType))
            {
                // Strips the surrounding braces, so a value written as {guid} is stored as guid.
                gptType = gptType.TrimStart('{').TrimEnd('}');
            }

            List<string> accessPaths = new List<string>();
            // AccessPaths arrives as an array of strings. Null leaves the list empty.
            var pathsArray = managementObject["AccessPaths"] as Array;
            if (pathsArray != null)
            {
                accessPaths.AddRange(pathsArray.Cast<String>());
            }

            // True only when DriveLetter is nonempty and its first character is not NUL. A char
            // '\0' converts to a one-character string holding NUL, which gives false.
            bool hasWindowsRecognizedFileSystem = driveLetterString.Length >= 1 && driveLetterString[0] != 0;
            // Inverts IsOffline so the snapshot stores online state.
            bool isOnline = !((bool)managementObject["IsOffline"]);
            ulong offset = (ulong)managementObject["Offset"];
            bool isActive = (bool)managementObject["IsActive"];
            bool isBoot = (bool)managementObject["IsBoot"];
            string guid = managementObject["Guid"] as string;

            return new MsftPartition(this, managementObject.Path.Path, disk, partitionSize, partitionNumber, driveLetterString, mbrType, gptType, accessPaths, hasWindowsRecognizedFileSystem, isOnline, offset, isActive, isBoot, guid);
        }

        private IMsftVolume CreateVolumeInstance(ManagementObject managementObject, IMsftPartition partition)
        {
            // Both sizes are parsed from their string form with the invariant culture, so a value
            // above long.MaxValue throws OverflowException.
            long sizeRemaining = long.Parse(managementObject["SizeRemaining"].ToString(), CultureInfo.InvariantCulture);
            long size = long.Parse(managementObject["Size"].ToString(), CultureInfo.InvariantCulture);
            var driveType = (VolumeDriveType)(uint)managementObject["DriveType"];
            string objectId = managementObject["ObjectId"].ToString();
            // Convert.ToString turns a null label into an empty string instead of throwing.
            string volumeLabel = Convert.ToString(managementObject["FileSystemLabel"], CultureInfo.InvariantCulture);
            string path = managementObject["Path"].ToString();

            // Keeps only the volume's WMI path and copied values; the object passed in is disposed
            // by the caller.
            return new MsftVolume(this, managementObject.Path.Path, partition, sizeRemaining, size, driveType, objectId, volumeLabel, path);
        }

        /// <summary>
        /// Materializes the source, converts each object, then disposes all of them in finally even
        /// if a conversion throws partway. The returned collection holds only snapshots.
        /// </summary>
        private static IEnumerable<IMsftDisk> GetDisksWithDispose(Func<IList<ManagementObject>> source, Func<ManagementObject, IMsftDisk> function)
        {
            IList<ManagementObject> objectsCollection = source.Invoke();

            var results = new Collection<IMsftDisk>();
            try
            {
                foreach (ManagementObject managementObject in objectsCollection)
                {
                    IMsftDisk value = function.Invoke(managementObject);
                    results.Add(value);
                }
            }
            finally
            {
                foreach (ManagementObject mo in objectsCollection)
                {
                    mo.Dispose();
                }
            }

            return results;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Exception is expected in this case")]
        private IEnumerable<IMsftPartition> GetPartitionsWithDispose(IMsftDisk disk, Func<IList<ManagementObject>> source, Func<ManagementObject, IMsftDisk, IMsftPartition> function)
        {
            // Turns each partition that is not hidden into an IMsftPartition after resolving its
            // disk. Disks found earlier in the same call are reused through disksCache, which
            // lasts only for this call.
            IList<ManagementObject> objectCollection = source.Invoke();

            var results = new Collection<IMsftPartition>();
            try
            {
                var disksCache = new Collection<IMsftDisk>();
                if (disk != null)
                {
                    disksCache.Add(disk);
                }

                foreach (ManagementObject managementObject in objectCollection)
                {
                    // Hidden partitions may not have drive letter. Therefore we must skip them here so on a later step we do not fail trying to determine the disk number from the drive letter partition property
                    bool hidden = false;

                    try
                    {
                        hidden = (bool)managementObject["IsHidden"];
                    }
                    catch (Exception e)
                    {
                        // If IsHidden is missing or is not a bool, the exception is traced and the
                        // partition is treated as visible.
                        _logger.TraceException(e, "Failed to determine whether partition is hidden. Will assume it is not");
                    }

                    if (hidden)
                    {
                        continue;
                    }

                    // Unboxed as uint. DiskId is read only to support the skip check below.
                    var diskNumber = (uint)managementObject["DiskNumber"];
                    string diskIdentifier = managementObject["DiskId"] as string;

                    // A linear search by number. For example, partitions on disks 0, 0 and 1 cause
                    // two GetDiskByNumber calls.
                    IMsftDisk currentDisk = disksCache.FirstOrDefault(d => d.DiskNumber == diskNumber);
                    if (currentDisk == null)
                    {
                        try
                        {
                            currentDisk = GetDiskByNumber(diskNumber);
                        }
                        catch (MsftException e)
                        {
                            _logger.WarnException(e, "Disk number {0} ({1}) cannot be found. Checking whether it is a recovery point mount ...", diskNumber, diskIdentifier);
                            // A missing disk becomes a silent skip only when DiskId contains one
                            // of the listed fragments after uppercasing. Otherwise the
                            // MsftException is rethrown and the whole listing fails.
                            if (!string.IsNullOrEmpty(diskIdentifier) && _knownSystemDisksToIgnore.Any(x => diskIdentifier.ToUpperInvariant().Contains(x)))
                            {
                                _logger.Debug("Disk number {0} is a recovery point mount. All partitions on this disk should be ignored", diskNumber);
                                continue;
                            }

                            _logger.Warn("Disk number {0} is not a recovery point mount", diskNumber);
                            throw;
                        }

                        // Added only after a successful lookup, so a skipped disk is looked up
                        // again for each of its remaining partitions.
                        disksCache.Add(currentDisk);
                    }

                    // The conversion runs before the finally block disposes the row, so it must
                    // copy whatever it needs.
                    IMsftPartition value = function.Invoke(managementObject, currentDisk);
                    results.Add(value);
                }
            }
            finally
            {
                foreach (ManagementObject mo in objectCollection)
                {
                    mo.Dispose();
                }
            }

            return results;
        }

        private static IEnumerable<IMsftVolume> GetVolumesWithDispose(IMsftPartition partition, Func<IList<ManagementObject>> source, Func<ManagementObject, IMsftPartition, IMsftVolume> function)
        {
            IList<ManagementObject> objectsCollection = source.Invoke();

            var results = new Collection<IMsftVolume>();
            try
            {
                // Using the MSFT_PartitionToVolume collection we can find out what volume is associated with certain partition
                var msftPartition = partition as MsftPartition;

                ManagementPath partitionPath = new ManagementPath(msftPartition.ManagementObjectPath);

                // Rows are matched on RelativePath, ignoring case, which leaves out the server and
                // namespace parts. FirstOrDefault takes the first matching row, so at most one
                // volume is returned.
                ManagementObject partitionToVolume = objectsCollection.FirstOrDefault(
                    x =>
                    {
                        string partitionPropertyValue = x["Partition"].ToString();
                        var partitionAssociatedWithVolume = new ManagementPath(partitionPropertyValue);
                        return partitionAssociatedWithVolume.RelativePath.Equals(partitionPath.RelativePath, StringComparison.OrdinalIgnoreCase);
                    });

                if (partitionToVolume == null)
                {
                    // No matching association means no volume. The empty collection is returned,
                    // and the finally block still disposes the fetched rows.
                    return results;
                }

                string volumePath = partitionToVolume["Volume"].ToString();
                // The Volume reference path is bound directly as a ManagementObject, which loads
                // its properties when CreateVolumeInstance first reads them, and is disposed right
                // after.
                using (var volumeObject = new ManagementObject(volumePath))
                {
                    IMsftVolume value = function.Invoke(volumeObject, partition);
                    results.Add(value);
                }
            }
            finally
            {
                foreach (ManagementObject mo in objectsCollection)
                {
                    mo.Dispose();
                }
            }

            return results;
        }

        private static void BringDiskOnline(ManagementObject diskObject)
        {
            // In some cases the object is changed by the OS (like making the disk offline for security purposes) so we have to refresh the object. Otherwise subsequent attempts fail with the 'Invalid object' error
            diskObject.Get();

            // The refresh above must come before GetMethodParameters and InvokeMethod, or the call
            // runs against the object as it was first loaded.
            var options = new InvokeMethodOptions(null, TimeSpan.MaxValue);

            ManagementBaseObject methodParams = diskObject.GetMethodParameters("Online");

            ManagementBaseObject results = diskObject.InvokeMethod("Online", methodParams, options);
            if (results == null)
            {
                throw new MsftException(OperatingSystemServiceLocalization.MsftBringDiskOnlineUnknownError);
            }

            // Any nonzero code throws with the localized message.
            if ((uint)results["ReturnValue"] != 0)
            {
                // See https://msdn.microsoft.com/en-us/library/hh830586.aspx for the possible error codes
                string errorMessage = SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.MsftBringDiskOnlineError, results["ReturnValue"]);
                throw new MsftException(errorMessage);
            }
        }

        /// <summary>
        /// Used by the public DisablePartitionDefaultDriveLetter through ActionWithDispose. It sets
        /// NoDefaultDriveLetter to true through SetAttributes.
        /// </summary>
        private static void DisablePartitionDefaultDriveLetter(ManagementObject partitionObject)
        {
            var options = new InvokeMethodOptions(null, TimeSpan.MaxValue);

            ManagementBaseObject methodParams = partitionObject.GetMethodParameters("SetAttributes");
            methodParams["NoDefaultDriveLetter"] = true;

            ManagementBaseObject results = partitionObject.InvokeMethod("SetAttributes", methodParams, options);
            if (results == null)
            {
                throw new MsftException(OperatingSystemServiceLocalization.DisableDefaultDriveLetterUnknownError);
            }

            if ((uint)results["ReturnValue"] != 0)
            {
                // See https://msdn.microsoft.com/en-us/windows/desktop/hh830651(v=vs.85).aspx for the possible error codes
                string errorMessage = SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.DisableDefaultDriveLetterErrorWithCode, results["ReturnValue"]);
                throw new MsftException(errorMessage);
            }
        }

        /// <summary>
        /// Clears IsReadOnly through SetAttributes. Unlike BringDiskOnline, it does not refresh the
        /// object first.
        /// </summary>
        private static void MakeDiskWritable(ManagementObject diskObject)
        {
            var options = new InvokeMethodOptions(null, TimeSpan.MaxValue);

            ManagementBaseObject methodParams = diskObject.GetMethodParameters("SetAttributes");
            methodParams["IsReadOnly"] = false;

            ManagementBaseObject results = diskObject.InvokeMethod("SetAttributes", methodParams, options);
            if (results == null)
            {
                throw new MsftException(OperatingSystemServiceLocalization.MsftMakeDiskWritableUnknownError);
            }

            if ((uint)results["ReturnValue"] != 0)
            {
                // See https://msdn.microsoft.com/en-us/library/hh830477(v=vs.85).aspx for the possible error codes
                string errorMessage = SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.MsftMakeDiskWritableError, results["ReturnValue"]);
                throw new MsftException(errorMessage);
            }
        }

        /// <summary>
        /// Calls the disk's WMI Refresh method. IMsftDisk snapshots held by callers are not updated
        /// by it.
        /// </summary>
        private static void RefreshDisk(ManagementObject diskObject)
        {
            var options = new InvokeMethodOptions(null, TimeSpan.MaxValue);

            ManagementBaseObject methodParams = diskObject.GetMethodParameters("Refresh");

            ManagementBaseObject results = diskObject.InvokeMethod("Refresh", methodParams, options);
            if (results == null)
            {
                throw new MsftException(OperatingSystemServiceLocalization.MsftRefreshDiskUnknownError);
            }

            if ((uint)results["ReturnValue"] != 0)
            {
                // See https://msdn.microsoft.com/en-us/library/hh830670(v=vs.85).aspx for the possible error codes
                string errorMessage = SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.MsftRefreshDiskError, results["ReturnValue"]);
                throw new MsftException(errorMessage);
            }
        }

        private static void InitializeDisk(ManagementObject diskObject, PartitionStyle partitionStyle)
        {
            var options = new InvokeMethodOptions(null, TimeSpan.MaxValue);

            // GuidPartitionTable maps to 2 and every other PartitionStyle value maps to 1, the
            // numbers MSFT_Disk Initialize takes for GPT and MBR.
            int partitionStyleValue = partitionStyle == PartitionStyle.GuidPartitionTable ? 2 : 1;

            ManagementBaseObject methodParams = diskObject.GetMethodParameters("Initialize");
            methodParams["PartitionStyle"] = partitionStyleValue;

            ManagementBaseObject results = diskObject.InvokeMethod("Initialize", methodParams, options);
            if (results == null)
            {
                throw new MsftException(OperatingSystemServiceLocalization.MsftDiskInitializationUnknownError);
            }

            // The value is unboxed twice, once for each comparison.
            if ((uint)results["ReturnValue"] != 0 && (uint)results["ReturnValue"] != 41001)
            {
                // Method results: https://msdn.microsoft.com/en-us/library/hh830676(v=vs.85).aspx
                // Error codes: https://msdn.microsoft.com/en-us/library/hh830686(v=vs.85).aspx
                // The code 41001 means that the disk is already initialized, in which case no targeted action is taken

                string errorMessage = SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.MsftDiskInitializationError, results["ReturnValue"]);
                throw new MsftException(errorMessage);
            }
        }

        /// <summary>
        /// Sets RemoveData and RemoveOEM, so data and OEM partitions are both cleared.
        /// CreatePartition calls Initialize again right after this.
        /// </summary>
        private static void ClearDisk(ManagementObject diskObject)
        {
            var options = new InvokeMethodOptions(null, TimeSpan.MaxValue);

            ManagementBaseObject methodParams = diskObject.GetMethodParameters("Clear");
            methodParams["RemoveData"] = true;
            methodParams["RemoveOEM"] = true;

            ManagementBaseObject results = diskObject.InvokeMethod("Clear", methodParams, options);
            if (results == null)
            {
                throw new MsftException(OperatingSystemServiceLocalization.MsftClearDiskUnknownError);
            }

            if ((uint)results["ReturnValue"] != 0)
            {
                // See https://msdn.microsoft.com/en-us/library/hh830735(v=vs.85).aspx for the possible error codes
                string errorMessage = SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.MsftClearDiskError, results["ReturnValue"]);
                throw new MsftException(errorMessage);
            }
        }

        /// <summary>
        /// Builds the CreatePartition parameters: UseMaximumSize replaces Size when requested, and
        /// IsActive is sent only when true. Returns a newly queried MSFT_Partition, which the
        /// caller must dispose.
        /// </summary>
        private ManagementObject CreatePartitionOnDisk(
            ManagementObject diskObject,
            ulong size,
            bool useMaximumDiskSize,
            bool makeActive)
        {
            var options = new InvokeMethodOptions(null, TimeSpan.MaxValue);

            ManagementBaseObject methodParams = diskObject.GetMethodParameters("CreatePartition");

            if (useMaximumDiskSize)
            {
                methodParams["UseMaximumSize"] = true;
            }
            else
            {
                methodParams["Size"] = size;
            }

            if (makeActive)
            {
                methodParams["IsActive"] = true;
            }

            ManagementBaseObject results = diskObject.InvokeMethod("CreatePartition", methodParams, options);
            if (results == null)
            {
                throw new MsftException(OperatingSystemServiceLocalization.MsftCreatePartitionUnknownError);
            }

            if ((uint)results["ReturnValue"] != 0)
            {
                // See https://msdn.microsoft.com/en-us/library/hh830649(v=vs.85).aspx for the possible error codes

                string errorMessage = SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.MsftCreatePartitionError, results["ReturnValue"]);
                throw new MsftException(errorMessage);
            }

            // CreatedPartition comes back as an embedded object rather than a live instance. Only
            // its __PATH is used, to fetch the real partition.
            if (results["CreatedPartition"] == null)
            {
                throw new MsftException(OperatingSystemServiceLocalization.MsftCreatePartitionIsNullError);
            }

            var newPartitionPath = results["CreatedPartition"] as ManagementBaseObject;
            if (newPartitionPath == null)
            {
                string message = SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.MsftNewPartitionCastError, results["CreatedPartition"].GetType());
                throw new MsftException(message);
            }

            // Doing correcting here since we want to be sure that the new partition object exists
            string correctedPath = newPartitionPath.SystemProperties["__PATH"].Value.ToString().Replace("\\", "\\\\");
            // __PATH contains backslashes, so each one is doubled for the WQL literal. For
            // example, \\HOST\root becomes \\\\HOST\\root.
            var query = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM MSFT_Partition WHERE __PATH='{0}'", correctedPath);
            // FirstOrDefault, not SingleOrDefault, so duplicate rows would not throw; no row
            // raises the not-found error.
            ManagementObject newPartition = WmiWrapper.ExecuteQuery(query).FirstOrDefault();

            if (newPartition == null)
            {
                throw new MsftException(OperatingSystemServiceLocalization.MsftNewPartitionNotFoundError);
            }

            return newPartition;
        }

        /// <summary>
        /// The caller owns the returned object and must dispose it; the public disk methods do this
        /// through ActionWithDispose.
        /// </summary>
        private ManagementObject GetDiskManagementObject(uint diskNumber)
        {
            string query = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM MSFT_Disk WHERE Number={0}", diskNumber);

            ManagementObject diskObject = WmiWrapper.ExecuteQuery(query).SingleOrDefault();

            if (diskObject == null)
            {
                _logger.Debug("Disk with number {0} was not found", diskNumber);
                string errorMessage = SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.MsftDiskNotFoundError, diskNumber);
                throw new MsftException(errorMessage);
            }

            return diskObject;
        }

        private ManagementObject GetPartitionManagementObject(uint diskNumber, uint partitionNumber)
        {
            // DiskNumber and PartitionNumber together pick one partition. SingleOrDefault throws
            // if more than one row matches, and zero rows raise the localized not-found error.
            string query = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM MSFT_Partition WHERE DiskNumber={0} AND PartitionNumber={1}", diskNumber, partitionNumber);

            ManagementObject partitionObject = WmiWrapper.ExecuteQuery(query).SingleOrDefault();

            if (partitionObject == null)
            {
                _logger.Debug("Partition with number {0} was not found on disk {1}", partitionNumber, diskNumber);
                string errorMessage = SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.PartitionWithNumberNotFound, partitionNumber, diskNumber);
                throw new MsftException(errorMessage);
            }

            return partitionObject;
        }

        private ManagementObject GetMtfsVolumeManagementObject(string objectId)
        {
            // Uses the same WQL escaping as the physical path lookup. The error message reports
            // the escaped ObjectId.
            string resultVolumeObjectId = objectId.Replace(@"\", @"\\").Replace("'", @"\'");

            string query = string.Format(CultureInfo.InvariantCulture, @"SELECT * FROM MSFT_Volume WHERE ObjectId='{0}'", resultVolumeObjectId);

            ManagementObject volumeObject = WmiWrapper.ExecuteQuery(query).SingleOrDefault();
            if (volumeObject == null)
            {
                string errorMessage = SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.MsftVolumeNotFoundError, resultVolumeObjectId);
                throw new MsftException(errorMessage);
            }

            return volumeObject;
        }

        private ManagementObject GetWin32VolumeManagementObject(string objectId)
        {
            // Creates a new cimv2 wrapper because Win32_Volume is not in the storage namespace.
            IWmiWrapper wmiWrapper = _wmiWrapperFactory.Create(@"\root\cimv2", _retryCount, _retryTimeout);

            // The argument is escaped for WQL, which doubles backslashes and escapes single
            // quotes, before it is used as the DeviceId filter.
            string notationVolumeObjectId = objectId.Replace(@"\", @"\\").Replace("'", @"\'");

            string query = string.Format(CultureInfo.InvariantCulture, @"SELECT * FROM Win32_Volume WHERE DeviceId='{0}'", notationVolumeObjectId);

            ManagementObject volumeObject = wmiWrapper.ExecuteQuery(query).SingleOrDefault();

            if (volumeObject == null)
            {
                string errorMessage = SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.MsftVolumeNotFoundError, notationVolumeObjectId);
                throw new MsftException(errorMessage);
            }

            return volumeObject;
        }

        /// <summary>
        /// Holds the two SCSI values copied from Win32_DiskDrive. The default instance has both set
        /// to zero.
        /// </summary>
        private struct ScsiBusAndTargetId
        {
            public uint Bus { get; set; }

            public uint TargetId { get; set; }
        }

        /// <summary>
        /// Expects physicalPath already escaped for WQL, as GetDiskByPhysicalPath does. Throws when
        /// no drive matches.
        /// </summary>
        private ManagementObject GetWin32DiskDriveManagementObject(string physicalPath)
        {
            var wmiWrapper = _wmiWrapperFactory.Create(@"\root\cimv2", _retryCount, _retryTimeout);

            string query = string.Format(CultureInfo.InvariantCulture, @"SELECT * FROM Win32_DiskDrive WHERE DeviceId='{0}'", physicalPath);

            ManagementObject volumeObject = wmiWrapper.ExecuteQuery(query).SingleOrDefault();

            if (volumeObject == null)
            {
                string errorMessage = SafeFormatter.Format(CultureInfo.CurrentCulture, OperatingSystemServiceLocalization.Win32DiskDriveNotFoundError, physicalPath);
                throw new MsftException(errorMessage);
            }

            return volumeObject;
        }

        /// <summary>
        /// Unlike the other lookups, this returns null when nothing matches, and
        /// GetDiskBusAndTargetId handles that case.
        /// </summary>
        private ManagementObject GetWin32DiskDriveManagementObject(uint index)
        {
            var wmiWrapper = _wmiWrapperFactory.Create(@"\root\cimv2", _retryCount, _retryTimeout);

            string query = string.Format(CultureInfo.InvariantCulture, @"SELECT * FROM Win32_DiskDrive WHERE Index='{0}'", index);

            return wmiWrapper.ExecuteQuery(query).SingleOrDefault();
        }

        private ScsiBusAndTargetId GetDiskBusAndTargetId(uint diskNumber)
        {
            ScsiBusAndTargetId scsiDevice = default(ScsiBusAndTargetId);

            // ActionWithDispose passes a null object through to the lambda and skips disposal with
            // ?., so a missing drive leaves both fields at zero.
            ActionWithDispose(() => GetWin32DiskDriveManagementObject(diskNumber), diskDrive =>
            {
                if (diskDrive == null)
                {
                    return;
                }

                // The struct is a captured local, so assignments inside the lambda change the
                // value returned below.
                scsiDevice.Bus = (uint)diskDrive["SCSIBus"];
                // SCSITargetId is unboxed as ushort and then widened to uint; unboxing it straight
                // to uint would throw InvalidCastException.
                scsiDevice.TargetId = (ushort)diskDrive["SCSITargetId"];
            });

            return scsiDevice;
        }

        /// <summary>
        /// Disposes whatever the source returned, even when the action throws. A null from the
        /// source is passed to the action unchanged.
        /// </summary>
        private static void ActionWithDispose(Func<ManagementObject> source, Action<ManagementObject> action)
        {
            ManagementObject mo = source.Invoke();
            try
            {
                action.Invoke(mo);
            }
            finally
            {
                mo?.Dispose();
            }
        }

        /// <summary>
        /// The same pattern for work that returns a value. The result is computed before disposal,
        /// so it must not depend on the object afterward.
        /// </summary>
        private static T FunctionWithDispose<T>(Func<ManagementObject> source, Func<ManagementObject, T> func)
        {
            ManagementObject mo = source.Invoke();
            try
            {
                return func.Invoke(mo);
            }
            finally
            {
                mo.Dispose();
            }
        }
    }
}
