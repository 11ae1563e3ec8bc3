namespace Replay.Common.Implementation.Virtualization.Vmdk
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;

    using Replay.Common.Containers.Implementation.Buffers;
    using Replay.Common.Contracts.Export;
    using Replay.Common.Contracts.Virtualization;
    using Replay.Common.Contracts.Win32Api;
    using Replay.Common.VddkApi.Contracts;
    using Replay.Common.VddkApi.Contracts.Exceptions;
    using Replay.Common.VddkApi.Contracts.NativeTypes;
    using Replay.Localization.Base.Contracts;
    using Replay.Logging;

    /// <summary>
    /// Factory for producing existing or new VMDKs
    /// </summary>
    public sealed class VmdkVirtualDiskFactory : IVmdkVirtualDiskFactory
    {
        /// <summary>
        /// Defines the size in bytes of a single virtual disk sector.
        /// </summary>
        public const ulong VmdkSectorSize = 512;

        /// <summary>The size of a block in bytes.</summary>
        public const ulong VmdkBlockSize = 1024 * 1024;

        /// <summary>
        /// Used in CHS value generation.
        /// 255 heads, 16065 sectors per cylinder.
        /// </summary>
        public const ushort VirtualBoxSectorsPerHead = 63;

        /// <summary>
        /// Used in CHS value generation.
        /// 255 heads, 16065 sectors per cylinder.
        /// </summary>
        public const ushort VirtualBoxHeadsPerCylinder = 255;

        private const string CoreServiceName = "Core.Service.exe";

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IWin32 _win32;

        /// <summary>
        /// Initializes a new instance of the <see cref="VmdkVirtualDiskFactory"/> class.
        /// </summary>
        /// <param name="win32">
        /// A reference to an API for interacting with Win32 functions
        /// </param>
        public VmdkVirtualDiskFactory(IWin32 win32)
        {
            this._win32 = win32;
        }

        /// <summary>
        /// Gets the sector size of the virtual disk.  Generally, this is 512 bytes.
        /// </summary>
        public ulong SectorSize
        {
            get { return VmdkSectorSize; }
        }

        /// <summary>Gets the extent block size.  Generally, this is 1 1MB.</summary>
        public ulong BlockSize
        {
            get { return VmdkBlockSize; }
        }

        /// <summary>
        /// Gets the number of sectors per head.  This is specific to the virtual
        /// disk implementation.  For example, Fusion uses 63.
        /// </summary>
        public ushort SectorsPerHead
        {
            get { return VirtualBoxSectorsPerHead; }
        }

        /// <summary>
        /// Gets the number of heads per Cylinder.  This is specific to the virtual
        /// disk implementation.  For example, Fusion uses 255.
        /// </summary>
        public ushort HeadsPerCylinder
        {
            get { return VirtualBoxHeadsPerCylinder; }
        }

        /// <summary>
        /// Translates a sector offset to a CHS value in the CHS space supported
        /// by this virtual disk implementation.
        /// </summary>
        /// <param name="sectorOffset">The sector offset.</param>
        /// <returns>
        /// A tuple of the form (cylinder, head, sector)
        /// </returns>
        public Tuple<ushort, ushort, ushort> TranslateSectorOffsetToChsTuple(ulong sectorOffset)
        {
            // One cylinder spans 63 * 255 = 16065 sectors, so offset 16065 maps to (1, 0, 1) and
            // offset 16128 maps to (1, 1, 1).
            ulong cylinder = sectorOffset / (VirtualBoxSectorsPerHead * (ulong)VirtualBoxHeadsPerCylinder);
            ulong tmp1 = sectorOffset % (VirtualBoxSectorsPerHead * (ulong)VirtualBoxHeadsPerCylinder);
            ulong head = tmp1 / VirtualBoxSectorsPerHead;
            // CHS sector numbers start at 1, so the remainder is shifted up by one; head and
            // cylinder stay zero-based.
            ulong sector = (tmp1 % VirtualBoxSectorsPerHead) + 1;

            // Classic CHS fields hold 10 bits of cylinder, 8 of head and 6 of sector; anything
            // that does not fit is reported as the maximum tuple (1023, 255, 63).
            if (cylinder < 1024 && head < 256 && sector < 64)
            {
                // Within range these masks leave the values unchanged; they only document the
                // field widths.
                cylinder &= 1023;
                head &= 255;
                sector &= 63;
            }
            else
            {
                cylinder = 1023;
                head = 255;
                sector = 63;
            }

            return new Tuple<ushort, ushort, ushort>((ushort)cylinder, (ushort)head, (ushort)sector);
        }

        /// <summary>
        /// Creates an object encapsulating an existing virtual disk.
        /// </summary>
        /// <param name="connection">
        /// A <see cref="IVddkConnection"/> representing the connection to use to open the VDDK handle
        /// </param>
        /// <param name="basePath">
        /// The path to the virtual disk descriptor.
        /// </param>
        /// <param name="snapPath">
        /// The path to the snapshot virtual virtual disk descriptor, if any.
        /// </param>
        /// <param name="openFlags">
        /// Flags controlling the open operation.
        /// </param>
        /// <returns>
        /// A new <see cref="IVmdkVirtualDisk"/> object representing the existing virtual disk.
        /// </returns>
        public IVmdkVirtualDisk OpenExisting(IVddkConnection connection, string basePath, string snapPath, OpenFlags openFlags)
        {
            _logger.Debug("Opening existing VMDK '{0}'.  Opening read only: {1}", basePath, openFlags.HasFlag(OpenFlags.ReadOnly));

            // The existence check is done only for local connections; a remote open relies on the
            // VDDK open itself to report a missing disk.
            if (connection.IsLocal)
            {
                if (!connection.VddkApi.DiskExists(connection, basePath))
                {
                    throw new FileNotFoundException(VirtualizationLocalization.TheSpeciVirtDiskFileDoesntExist, basePath);
                }
            }

            if (connection.IsLocal)
            {
                return VmdkVirtualLocalDisk.AttachToExisting(basePath, snapPath, connection, connection.VddkApi, this._win32, openFlags);
            }
            else
            {
               return VmdkVirtualRemoteDisk.AttachToExisting(basePath, snapPath, connection, connection.VddkApi, openFlags);
            }
        }

        /// <summary>
        /// Local snapshots and remote snapshots use different name endings, so the test depends on
        /// where the connection points.
        /// </summary>
        public bool IsSnapshot(IVddkConnection connection, string path)
        {
            if (connection.IsLocal)
            {
                return path.EndsWith("-snapshot", StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                return path.EndsWith(VmdkVirtualRemoteDisk.SnapshotSuffix, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Creates a virtual disk at the specified path, overwriting it if it already exists.
        /// </summary>
        /// <param name="connection">
        /// A <see cref="IVddkConnection"/> representing the connection to use to open the VDDK handle
        /// </param>
        /// <param name="version">The version/capabilities of the disk to create.</param>
        /// <param name="path">The path to the new virtual disk.</param>
        /// <param name="capacityInSectors">The desired capacity (in sectors) of the new virtual disk.</param>
        /// <param name="preallocate">If true, all of the desired disk capacity will be preallocated.  Otherwise the disk will be allowed to grow as needed (sparse).</param>
        /// <param name="progressCallback">The progress callback to invoke periodically as the disk is being created.</param>
        /// <param name="progressCallbackData">The data to pass to the progress callback.</param>
        /// <returns>
        /// A new <see cref="IVmdkVirtualDisk"/> object representing the existing virtual disk.
        /// </returns>
        [SuppressMessage(
            "Microsoft.Reliability",
            "CA2000:Dispose objects before losing scope",
            Justification = "It looks like it gets disposed on all paths except the one that returns it")]
        public IVmdkVirtualDisk CreateNew(IVddkConnection connection, HardwareVersion version, string path, ulong capacityInSectors, bool preallocate, Func<object, int, bool> progressCallback, object progressCallbackData)
        {
            // Only local connections can create disks; a remote disk has to be added by
            // reconfiguring the virtual machine instead.
            if (!connection.IsLocal)
            {
                throw new InvalidOperationException(VirtualizationLocalization.DisksCantBeCreatedSoReconfigVM);
            }

            // Hardware version 10 and later allow larger extents than older versions, so the size
            // limit depends on the version.
            var maxExtentSize =
                version >= HardwareVersion.VirtualHardwareVersion10 ? 8796093022208UL : 2198754295296UL;
            // Capacity is given in 512-byte sectors, so 4194304 sectors are 2147483648 bytes (2
            // GB).
            var fileSize = capacityInSectors * SectorSize;
            if (fileSize > maxExtentSize)
            {
                throw new InvalidOperationException(
                    SafeFormatter.Format(
                        VirtualizationLocalization.Culture,
                        VirtualizationLocalization.VmdkFileSizeBiggerThanLimit,
                        ByteCount.Format(fileSize),
                        fileSize,
                        ByteCount.Format(maxExtentSize),
                        maxExtentSize,
                        path));
            }

            _logger.Debug("Creating new VMDK file '{0}' with capacity 0x{1:x} sectors ({2})", path, capacityInSectors, ByteCount.Format(fileSize));

            // An existing disk is removed before the create, which is how an existing file gets
            // overwritten.
            if (connection.VddkApi.DiskExists(connection, path))
            {
                _logger.Debug("A VMDK file '{0}' already exists; deleting", path);
                DeleteDisk(connection, path);
            }

            // A non-null result means the path is on a mapped network drive; the disk is then
            // built in the local temp folder and copied to the share.
            string uncPath = _win32.GetUncPathForMappedDrive(path);
            
            bool usingTempCopy = uncPath != null;
            string filenameToCreate = path;

            if (usingTempCopy)
            {
                filenameToCreate = Path.Combine(Path.GetTempPath(), Path.GetFileName(path) ?? path);
                _logger.Debug(
                    "Target path '{0}' is located on a network share at '{1}', so the virtual disk will first be created at '{2}' then copied over",
                    path,
                    uncPath,
                    filenameToCreate);
                // A leftover temp file with the same name is removed first so that the create does
                // not run into it.
                if (File.Exists(filenameToCreate))
                {
                    File.Delete(filenameToCreate);
                }
            }

            // Disks above the single file limit are split into 2GB extents;
            // preallocate selects a flat disk, otherwise the disk is sparse
            DiskType vmdkDiskType;
            if (fileSize > 2198754295296UL)
            {
                vmdkDiskType = preallocate ? DiskType.TwoGBMaxExtentFlat : DiskType.TwoGBMaxExtentSparse;
                _logger.Debug(
                    "Virtual disk '{0}' capacity requested is {1} bytes that is more than allowed for a single VMDK file ({2}). Disk will be split by 2GB.",
                    filenameToCreate,
                    fileSize,
                    ByteCount.Format(2198754295296UL));
            }
            else
            {
                vmdkDiskType = preallocate ? DiskType.MonolithicFlat : DiskType.MonolithicSparse;
            }

            var createParameters = new CreateParameters
                                   {
                                       AdapterType = AdapterType.ScsiLsiLogic,
                                       CapacityInSectors = capacityInSectors,
                                       DiskType = vmdkDiskType,
                                       HardwareVersion = version,
                                   };

            // This creates the disk at the temp path when a copy is used, and at the final path
            // otherwise; everything after this point works on the final path.
            connection.VddkApi.Create(connection, filenameToCreate, createParameters, progressCallback, progressCallbackData);

            // The outer finally removes the temp copy whether the copy or the metadata step
            // succeeds or fails.
            try
            {
                if (usingTempCopy)
                {
                    _logger.Debug(
                            "Copying disk from temp path '{0}' to '{1}'",
                            filenameToCreate,
                            path);
                    this._win32.CopyFile(filenameToCreate, path, true);
                }

                try
                {
                    // The disk is returned open; it is disposed only when the steps below fail.
                    var vmdk = new VmdkVirtualLocalDisk(path, null, connection, connection.VddkApi, this._win32);
                    try
                    {
                        try
                        {
                            // Metadata writes are grouped in one batch, and EndBatch runs in the
                            // finally block even when the disk is being returned.
                            vmdk.BeginBatch(VirtualDiskTarget.NotUsed);

                            // Check for a stray child disk; this may happen if the create previously died
                            // in a particularly nasty manner
                            string childPath = vmdk.GetChildDiskPath();
                            if (connection.VddkApi.DiskExists(connection, childPath))
                            {
                                _logger.Debug(
                                    "While creating new virtual disk '{0}', detected snapshot file '{1}' already exists.  Assuming this is a remnant from a previous disk; deleting",
                                    path,
                                    childPath);
                                DeleteDisk(connection, childPath);
                            }

                            // New image and modification UUIDs, with empty parent UUIDs, mark the
                            // disk as a fresh base disk with no parent.
                            vmdk.ImageUuid = Guid.NewGuid();
                            vmdk.ModificationUuid = Guid.NewGuid();
                            vmdk.ParentUuid = Guid.Empty;
                            vmdk.ParentModificationUuid = Guid.Empty;

                            // The geometry is written with invariant culture so the numbers have
                            // no locale-specific separators.
                            vmdk.WriteCustomMetadata(VirtualDiskTarget.NotUsed, "geometry.sectors", this.SectorsPerHead.ToString(CultureInfo.InvariantCulture), VirtualDiskCustomMetadataLocation.RAM);
                            vmdk.WriteCustomMetadata(VirtualDiskTarget.NotUsed, "geometry.heads", this.HeadsPerCylinder.ToString(CultureInfo.InvariantCulture), VirtualDiskCustomMetadataLocation.RAM);

                            var sectorsPerCylinder = (uint)this.SectorsPerHead * this.HeadsPerCylinder;
                            // This rounds up to whole cylinders, so 16066 sectors give 2
                            // cylinders; the result is capped at uint.MaxValue.
                            var diskCountInCylinder = (capacityInSectors + sectorsPerCylinder - 1) / sectorsPerCylinder;
                            if (diskCountInCylinder > uint.MaxValue)
                            {
                                diskCountInCylinder = uint.MaxValue;
                            }

                            vmdk.WriteCustomMetadata(VirtualDiskTarget.NotUsed, "geometry.cylinders", diskCountInCylinder.ToString(CultureInfo.InvariantCulture), VirtualDiskCustomMetadataLocation.RAM);

                            return vmdk;
                        }
                        finally
                        {
                            vmdk.EndBatch();
                        }
                    }
                    catch
                    {
                        vmdk.Dispose();
                        throw;
                    }
                }
                catch
                {
                    // Tidy up any disk file created so far on failure
                    DeleteDisk(connection, path);
                    throw;
                }
            }
            finally
            {
                // Only the temp copy is deleted here; the disk at the final path stays in place on
                // success.
                if (usingTempCopy)
                {
                    DeleteDisk(connection, filenameToCreate);
                }
            }
        }

        [SuppressMessage(
            "Microsoft.Naming",
            "CA2204:Literals should be spelled correctly",
            MessageId = "lck",
            Justification = "It is ok")]
        private static void DeleteDisk(IVddkConnection connection, string path)
        {
            try
            {
                connection.VddkApi.Delete(connection, path);
            }
            catch (VddkApiDeleteFailedException ex)
            {
                // The VDDK keeps its lock as a folder named after the disk path with ".lck"
                // appended.
                var lockInnerPath = path + ".lck";

                // The cast assumes the innermost exception is always a VddkApiException; any other
                // type would throw an InvalidCastException.
                var innerEx = (VddkApiException)ex.GetBaseException();

                // If the delete failure is due to file locking by the core service,
                // remove the lock folder and retry the delete once
                var vmdkExport = (IVMProxyProcessDescriptor)connection.VddkApi;
                // The lock folder is removed only when the core service holds the lock; any other
                // failure is rethrown unchanged.
                if (innerEx.Error == VixError.FileIsLocked && VmdkVirtualDiskHelper.IsLockedByCoreService(lockInnerPath, vmdkExport.ProxyProcessDescription))
                {
                    var message = string.Format(
                        CultureInfo.InvariantCulture,
                        "VMDK file {0} failed to delete because it is locked by {1}. Trying to remove lock folder {2}",
                        path,
                        CoreServiceName,
                        lockInnerPath);
                    _logger.WarnException(ex, message);

                    // We never actually kill the Core Service so we are in no danger of having the
                    // process appear to no longer be running, so just use Delete like normal.
                    Directory.Delete(lockInnerPath, true);
                    // The delete is retried exactly once; if it fails again, that exception
                    // reaches the caller.
                    connection.VddkApi.Delete(connection, path);
                }
                else
                {
                    throw;
                }
            }
        }
    }
}
