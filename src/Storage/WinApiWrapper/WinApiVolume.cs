/*
 * Describes a volume through Win32 calls. At construction it gathers base volume information,
 * opens the volume, reads its NTFS volume data and asks for the raw partition size. Capacity, free
 * space and allocation figures are derived from that stored data buffer. Flags, read-only and
 * hidden state instead query general volume information afresh on each access. If collection
 * throws Win32ApiFailedException, the volume is marked as not mounted.
 */
using Microsoft.Storage.Vds;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.TevoLib;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Contracts.Win32Api.NativeTypes;
using Replay.Logging;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Replay.Common.Implementation.Storage.WinApiWrapper
{
    public class WinApiVolume : VolumeInfoBase, IWinApiVolume
    {
        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors",
            Justification = "If I execute this in the base constructor, it doesn't let me populate values before the execution in derived classes")]
        public WinApiVolume(string name, IWin32 win32, BasicVolumeGeneralInfo basicVolumeGeneralInfo = null)
            : base(name, win32)
        {
            // The base constructor has already run, so Name and Win32 are usable here. The size
            // and allocation properties depend on this call having filled the NTFS data buffer.
            CollectVolumeInformation(basicVolumeGeneralInfo);
        }

        /// <summary>
        /// Represents a drive NTFS volume serial number.
        /// </summary>
        public override long SerialNumber
        {
            get
            {
                return _volumeDataBuffer.VolumeSerialNumber;
            }
        }

        /// <summary>
        /// Gets the Capacity.
        /// </summary>
        /// <value>
        /// The Capacity.
        /// </value>
        public override ulong Capacity
        {
            get
            {
                // Casting TotalClusters to ulong keeps the product in 64-bit arithmetic; for
                // example, 4096 bytes per cluster times 262144 clusters gives 1073741824 bytes.
                return _volumeDataBuffer.BytesPerCluster * (ulong)_volumeDataBuffer.TotalClusters;
            }
        }

        /// <summary>
        /// Gets the free space.
        /// </summary>
        /// <value>
        /// The free space.
        /// </value>
        public override ulong FreeSpace
        {
            get
            {
                // Same arithmetic as Capacity over free clusters: 1000 free 4096-byte clusters
                // give 4096000 bytes.
                return _volumeDataBuffer.BytesPerCluster * (ulong)_volumeDataBuffer.FreeClusters;
            }
        }

        /// <summary>
        /// Gets size of the allocation unit.
        /// </summary>
        /// <value>
        /// Allocation unit size.
        /// </value>
        public override ulong AllocationUnitSize
        {
            get
            {
                return _volumeDataBuffer.BytesPerCluster;
            }
        }

        /// <summary>
        /// Gets the total Allocation Units.
        /// </summary>
        /// <value>
        /// The total Allocation Units.
        /// </value>
        public override uint TotalAllocationUnits
        {
            get
            {
                return (uint)_volumeDataBuffer.TotalClusters;
            }
        }

        /// <summary>
        /// Gets the available Allocation Units.
        /// </summary>
        /// <value>
        /// The available Allocation Units.
        /// </value>
        public override uint AvailableAllocationUnits
        {
            get
            {
                return (uint)_volumeDataBuffer.FreeClusters;
            }
        }

        /// <summary>
        /// The name comes from the base class's VolumeGeneralInfo and is parsed by
        /// GetFileSystemType, while Flags calls Win32 on every access.
        /// </summary>
        public FileSystemType FileSystemType => WinApiVolume.GetFileSystemType(VolumeGeneralInfo.FileSystemName);

        public FileSystemFlags Flags => Win32.GetVolumeGeneralInformation(Name).FileSystemFlags;

        public bool ReadOnly
        {
            get
            {
                FileSystemFlags fileSystemFlags = Win32.GetVolumeGeneralInformation(Name).FileSystemFlags;
                // A volume the file system flags as read-only is reported read-only without a
                // further call.
                if (fileSystemFlags.HasFlag(FileSystemFlags.ReadOnlyVolume))
                {
                    return true; // Read-only volume
                }
                else if (fileSystemFlags.HasFlag(FileSystemFlags.SupportsTransactedDiskFileIo) ||
                    FileSystemType == FileSystemType.NTFS)
                {
                    // Only NTFS volumes, or volumes reporting transactional disk I/O support, are
                    // asked whether they are read-only.
                    return Win32.IsVolumeReadOnly(Name);
                }
                else
                {
                    return true; // At least, reading on FAT and unknown volumes is not possible
                }
            }
        }

        public bool Hidden
        {
            get
            {
                FileSystemFlags fileSystemFlags = Win32.GetVolumeGeneralInformation(Name).FileSystemFlags;
                // The same NTFS-or-transactional check as in ReadOnly gates the Win32 hidden
                // query.
                if (fileSystemFlags.HasFlag(FileSystemFlags.SupportsTransactedDiskFileIo) ||
                    FileSystemType == FileSystemType.NTFS)
                {
                    return Win32.IsVolumeHidden(Name);
                }
                else
                {
                    return true; // At least, reading on FAT and unknown volumes is not possible
                }
            }
        }

        /// <summary>
        /// Set once during construction, either from the raw partition size or from the fallback
        /// estimate. It stays zero if collection fails before that point.
        /// </summary>
        public ulong PartitionTotalSize { get; private set; }

        public static FileSystemType GetFileSystemType(string fileSystemName)
        {
            FileSystemType fileSystemType;
            // Parsing ignores case, so "ntfs" and "NTFS" both match. A null or unrecognised name
            // falls back to the enum's zero value.
            if (!Enum.TryParse(fileSystemName, ignoreCase: true, result: out fileSystemType))
            {
                fileSystemType = default(FileSystemType);
            }
            return fileSystemType;
        }

        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "CollectVolumeInformation",
            Justification = "It's a debug message; I want actual method names in it")]
        private void CollectVolumeInformation(BasicVolumeGeneralInfo basicVolumeGeneralInfo)
        {
            try
            {
                CollectBaseVolumeInfo(basicVolumeGeneralInfo);

                // The volume handle is disposed when the block ends, after both the NTFS data and
                // the partition size have been read through it.
                using (var file = Win32.OpenVolume(new VolumeName(Name)))
                {
                    // The buffer must be set before the size fallback below, because Capacity and
                    // AllocationUnitSize read it.
                    _volumeDataBuffer = Win32.GetNtfsVolumeData(file);
                    try
                    {
                        PartitionTotalSize = Win32.GetPartitionSize(file);
                    }
                    catch (TevoLibraryErrorException e)
                    {
                        _logger.TraceException(e,
                            "Failed to get raw partition size from TEVO library for volume '{0}'; " +
                            "assuming size is equal to file system size plus one cluster", Name);
                        // The fallback adds one cluster to the file system size: a capacity of
                        // 1073741824 bytes with 4096-byte clusters gives 1073745920.
                        PartitionTotalSize = Capacity + AllocationUnitSize;
                    }
                    catch (NullReferenceException e)
                    {
                        // A null reference from the size query is handled the same way as a
                        // library error.
                        _logger.TraceException(e,
                            "Failed to get raw partition size from TEVO library for volume '{0}'; " +
                            "assuming size is equal to file system size plus one cluster", Name);
                        PartitionTotalSize = Capacity + AllocationUnitSize;
                    }
                    _logger.Trace("Got raw partition size 0x{0:x} bytes for volume '{1}'", PartitionTotalSize, Name);
                }
            }
            catch (Win32ApiFailedException e)
            {
                _logger.TraceException(e, "CollectVolumeInformation has thrown an exception");
                // Only Win32ApiFailedException is caught here. The volume is then treated as not
                // mounted and construction still succeeds, while other exceptions leave the
                // constructor.
                IsMount = false;
            }
        }

        private NtfsVolumeDataBuffer _volumeDataBuffer;

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
    }
}
