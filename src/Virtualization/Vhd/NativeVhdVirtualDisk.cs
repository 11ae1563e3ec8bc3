/*
 * Exposes a Windows virtual hard disk (VHD or VHDX), driven through the native virtual disk API,
 * as an IVhdVirtualDisk that can read and write sectors, take one differencing snapshot and store
 * custom metadata. Static factories create, open, detach or query disk files and build instances
 * that hold one open handle plus an ordered list of layer paths, newest layer first and base file
 * last. Sector I/O attaches the disk while the WMI new-disk policy is briefly set to keep new
 * disks offline, then opens the disk's physical device path as a FileStream that stays open until
 * the target changes or the instance is disposed. Custom metadata lives either in an XML file
 * beside the base disk or inside the disk as a packed key/value payload stored under a GUID folded
 * from the key's bytes. Sector I/O, snapshot, delete and file-metadata work take one shared lock,
 * and failures inside wrapped operations surface as VhdException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using DiscUtils;
using DiscUtils.Streams;
using Microsoft.Win32.SafeHandles;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Contracts.Win32Api.NativeTypes;
using Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Storage;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.Win32Api;
using Replay.Common.Implementation.WmiApi;
using Replay.Common.Implementation.WmiApi.Storage;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using FileAccess = System.IO.FileAccess;
using FileAttributes = Replay.Common.Contracts.Win32Api.NativeTypes.FileAttributes;
using NativeTypes = Replay.Common.Implementation.Win32Api.NativeTypes;
using VhdApi = Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi;
using Buffer = System.Buffer;

namespace Replay.Common.Implementation.Virtualization.Vhd
{
    /// <summary>
    /// One instance owns one native disk handle (_vhd) at a time; TakeSnapshot swaps it for the new
    /// child disk, and Dispose releases it after detaching and closing any open device stream.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Appleared after migration to latest CA")]
    public sealed class NativeVhdVirtualDisk : IVhdVirtualDisk
    {
        /// <summary>
        /// Evaluated once when the type is initialized, from Environment.OSVersion; no member of
        /// this class reads it.
        /// </summary>
        public static readonly bool IsSupported = Environment.OSVersion.Version >= new Version(6, 2);

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Written as the first four bytes of every in-disk metadata payload, and checked by
        /// VerifyMetadataPayloadMagicNumber before any payload is searched or extended.
        /// </summary>
        private const uint MetadataMagicNumber = 0xAA6;
        /// <summary>
        /// BuildDiskGeometry uses this as sectors per track; with the fixed head count below, only
        /// the cylinder count depends on capacity.
        /// </summary>
        private const ushort DefaultSectorsPerHead = 63;
        /// <summary>
        /// Heads per cylinder for every geometry built here; used by both CreateVhd's capacity
        /// rounding and the CHS translation.
        /// </summary>
        private const ushort DefaultHeadsPerCylinder = 255;
        /// <summary>
        /// Upper bound for plain VHD files: ValidateVhdSize rejects anything larger, and CreateVhd
        /// clamps a rounded-up capacity down to this value.
        /// </summary>
        private const ulong MaxVhdSize = 2190433320960ul;

        /// <summary>
        /// Cached after the first read, so the native size query runs once per instance;
        /// TakeSnapshot forces it before closing the handle so later reads do not touch a closed
        /// one.
        /// </summary>
        private readonly Lazy<GetVirtualDiskInfoSize> _sizeInfo;

        /// <summary>
        /// The currently open native handle; TakeSnapshot closes it and replaces it with the new
        /// child disk's handle.
        /// </summary>
        private IVirtualHardDisk _vhd;
        /// <summary>
        /// Index 0 is the newest (topmost) layer and the last entry is the base file; TakeSnapshot
        /// inserts at 0, and BaseFileName and SnapshotFileName read the two ends.
        /// </summary>
        private readonly IList<string> _layerPaths = new List<string>();
        /// <summary>
        /// Null while nothing is attached for sector I/O; AttachVhd sets it and
        /// ResetCurrentDiskLayer flushes, closes and clears it.
        /// </summary>
        private Stream _currentDiskLayer;
        /// <summary>
        /// The constructor always overwrites this with the opened target, so the initial cast value
        /// is never observed.
        /// </summary>
        private VirtualDiskTarget _currentTarget = (VirtualDiskTarget) (-1);
        /// <summary>
        /// Lets ResetCurrentDiskLayer and Dispose detach only when an attach actually succeeded,
        /// whether from Attach or from AttachVhd.
        /// </summary>
        private bool _isAttached;
        private readonly object _operationLock = new object();
        /// <summary>
        /// Used only by AttachVhd for sector I/O; the public Attach passes no flags instead.
        /// </summary>
        private VhdApi.AttachVirtualDiskFlags _attachFlags;

        /// <summary>
        /// Private so that only the factories build instances; each passes an already opened handle
        /// and its layer list, and a default id is replaced by a fresh GUID.
        /// </summary>
        private NativeVhdVirtualDisk(IVirtualHardDisk vhd, IEnumerable<string> layers, VirtualDiskTarget openedTarget = VirtualDiskTarget.Base, Guid id = default(Guid), VhdApi.AttachVirtualDiskFlags attachFlags = VhdApi.AttachVirtualDiskFlags.NoDriveLetter)
        {
            _vhd = vhd;
            _layerPaths.AddRange(layers);
            _currentTarget = openedTarget;
            // The lambda reads the _vhd field when first evaluated, not the handle passed in, so a
            // handle swapped before first use would be the one queried.
            _sizeInfo = new Lazy<GetVirtualDiskInfoSize>(() => _vhd.GetSizeInformation());
            Id = id == default(Guid) ? Guid.NewGuid() : id;
            _attachFlags = attachFlags;
        }

        public Guid Id { get; set; }

        /// <summary>
        /// True when the layer list holds more than one path; the lock is re-entrant, so
        /// TakeSnapshot and Delete can call this while already holding it.
        /// </summary>
        public bool HasSnapshot
        {
            get
            {
                return WrapException(() =>
                {
                    lock (_operationLock)
                    {
                        return _layerPaths.Count() > 1;
                    }
                });
            }
        }

        public ulong SectorSize
        {
            get
            {
                return WrapException(() =>
                {
                    lock (_operationLock)
                    {
                        return _sizeInfo.Value.SectorSize;
                    }
                });
            }
        }

        /// <summary>
        /// Virtual size in bytes divided by the disk's own sector size, e.g. a 1,073,741,824-byte
        /// disk with 512-byte sectors reports 2,097,152 sectors.
        /// </summary>
        public ulong TotalSectorCapacity
        {
            get
            {
                return WrapException(() =>
                {
                    lock (_operationLock)
                    {
                        return _sizeInfo.Value.VirtualSize / _sizeInfo.Value.SectorSize;
                    }
                });
            }
        }

        /// <summary>
        /// The last layer path; after Delete(Base) empties the list, Last() throws and the caller
        /// sees a VhdException.
        /// </summary>
        public string BaseFileName
        {
            get
            {
                return WrapException(() =>
                {
                    lock (_operationLock)
                    {
                        return _layerPaths.Last();
                    }
                });
            }
        }

        /// <summary>
        /// Empty string for a single-layer disk; otherwise the newest layer, which with several
        /// snapshots is the topmost one, not the one nearest the base.
        /// </summary>
        public string SnapshotFileName
        {
            get
            {
                return WrapException(() =>
                {
                    lock (_operationLock)
                    {
                        return _layerPaths.Count() == 1 ? string.Empty : _layerPaths.First();
                    }
                });
            }
        }

        /// <summary>
        /// Not locked itself; Read, Write and the CHS translation call it while already holding
        /// _operationLock.
        /// </summary>
        private ulong Capacity
        {
            get
            {
                return WrapException(() => _sizeInfo.Value.VirtualSize);
            }
        }

        /// <summary>
        /// Removes any previous metadata sidecar, snapshot and disk file first, so creation always
        /// starts from nothing; the returned instance has a single layer and targets Base.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It's by design.")]
        public static NativeVhdVirtualDisk CreateVhd(string diskPath, ulong capacity, ulong bytesPerSector,  bool containsBootSystemVolume, bool isDynamicBase)
        {
            return WrapException(() =>
            {
                DeleteIfExists(GetCustomMetadataPath(diskPath));
                DeleteIfExists(GetSnapshotDiskPath(diskPath));
                DeleteIfExists(diskPath);
                Geometry diskGeometry = BuildDiskGeometry(capacity, bytesPerSector);
                // Capacity is rounded up when it is not a multiple of 8192, or for any boot-volume
                // disk below MaxVhdSize, so the size ends on the fixed geometry's cylinder grid.
                if (capacity % 8192 != 0 || (containsBootSystemVolume && capacity < MaxVhdSize))
                {
                    _logger.Debug("Creation of vhd disk with original capacity {0} bytes", capacity);
                    // One cylinder past the geometry's cylinder count, minus one sector: with 130
                    // cylinders and 512-byte sectors, (131 * 255 * 63 - 1) * 512 = 1,077,511,168
                    // bytes.
                    capacity = ((ulong)(diskGeometry.Cylinders + 1) * (ulong)diskGeometry.HeadsPerCylinder * (ulong)diskGeometry.SectorsPerTrack - 1) * bytesPerSector;
                    _logger.Debug("Creation of vhd disk after capacity was changed to {0} bytes", capacity);
                    // Only the rounded value is clamped; an unrounded capacity above MaxVhdSize
                    // passes through and, for a .vhd path, is rejected by ValidateVhdSize.
                    if (capacity > MaxVhdSize)
                    {
                        // Do not prevent bootstrap from running because VHD MS utility counts diskSize as (maxSize - metadataOverhead)
                        capacity = MaxVhdSize;
                    }
                }
                
                // A dynamic base passes no creation flag, while any other base is created with the
                // fixed-maximum-size flag.
                var createFlags = isDynamicBase ? VhdApi.CreateVirtualDiskFlags.CreateVirtualDiskFlagNone : VhdApi.CreateVirtualDiskFlags.CreateVirtualDiskFlagFixedMaximumSize;
                var vhd = CreateVhdInternal(diskPath, capacity, (uint)bytesPerSector, createFlags);
                // The instance Id is taken from the disk's own identifier instead of a fresh GUID.
                var id = vhd.GetDiskIdentifier();
                return new NativeVhdVirtualDisk(vhd, new[] { diskPath }, id: id);
            });
        }

        /// <summary>
        /// Opens with every access right; if a sibling "-snapshot" file exists, that snapshot is
        /// what gets opened.
        /// </summary>
        public static NativeVhdVirtualDisk OpenExisting(string diskPath)
        {
            return OpenExistingInternal(diskPath, VhdApi.VirtualDiskAccessMasks.VirtualDiskAccessFlagAll);
        }

        /// <summary>
        /// Opens with no access rights and version-2 read-only, info-only parameters, enough for
        /// size and identifier queries but not for sector I/O or in-disk metadata writes.
        /// </summary>
        public static NativeVhdVirtualDisk OpenGetInfo(string diskPath)
        {
            return OpenExistingInternal(diskPath, VhdApi.VirtualDiskAccessMasks.VirtualDiskAccessFlagNone, true);
        }

        /// <summary>
        /// Attaches with no flags and opens no stream; it sets _isAttached, so the next Read,
        /// Write, Delete or Dispose detaches this attachment before doing its own work.
        /// </summary>
        public void Attach()
        {
            WrapException(() =>
            {
                VhdApi.AttachVirtualDiskParameters attachParameters = new VhdApi.AttachVirtualDiskParameters
                {
                    Version = VhdApi.AttachVirtualDiskVersion.AttachVirtualDiskVersion1,
                };

                _vhd.Attach(VhdApi.AttachVirtualDiskFlags.AttachVirtualDiskFlagNone, attachParameters);
                _isAttached = true;
            });
        }

        /// <summary>
        /// Opens the given file directly at a read/write depth of one, without looking for a
        /// "-snapshot" sibling.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It's by design.")]
        public static NativeVhdVirtualDisk OpenExistingVhdx(string diskPath, VhdApi.VirtualDiskAccessMasks accessMasks, VhdApi.AttachVirtualDiskFlags attachFlags)
        {
            return WrapException(() =>
            {
                var parameters = new VhdApi.OpenVirtualDiskParametersVersion1
                {
                    Version = VhdApi.OpenVirtualDiskVersion.Version1,
                    RWDepth = 1
                };
                var vhd = VirtualHardDisk.Open(diskPath, accessMasks, VhdApi.OpenVirtualDiskFlags.OpenVirtualDiskFlagNone, parameters);
                var layers = new List<string>();
                layers.Add(diskPath);

                // A path ending in .vhdx opens as Base; every other path opens as Snapshot, and
                // only .avhdx also gets a base layer appended.
                var isVhdxFile = diskPath.EndsWith(".vhdx", StringComparison.OrdinalIgnoreCase);

                // For "disk.avhdx" the layer list becomes ["disk.avhdx", "disk.vhdx"], keeping the
                // newest-first order the rest of the class expects.
                if (!isVhdxFile && diskPath.EndsWith(".avhdx", StringComparison.OrdinalIgnoreCase))
                {
                    // Add a path to the Base disk
                    layers.Add(diskPath.Replace(".avhdx", ".vhdx"));
                }

                var id = vhd.GetDiskIdentifier();
                return new NativeVhdVirtualDisk(vhd, layers, isVhdxFile ? VirtualDiskTarget.Base : VirtualDiskTarget.Snapshot, id, attachFlags);
            });
        }

        /// <summary>
        /// Opens a short-lived handle with read-only attach and get-info access only to detach the
        /// disk, and the using block closes that handle again.
        /// </summary>
        public static void DetachVhdx(string diskPath)
        {
            WrapException(() =>
            {
                var accessMask = VhdApi.VirtualDiskAccessMasks.VirtualDiskAccessFlagAttachRo
                                 | VhdApi.VirtualDiskAccessMasks.VirtualDiskAccessFlagGetInfo;
                var parameters = new VhdApi.OpenVirtualDiskParametersVersion1
                {
                    Version = VhdApi.OpenVirtualDiskVersion.Version1,
                    RWDepth = 1
                };

                using (var vhd = VirtualHardDisk.Open(diskPath, accessMask, VhdApi.OpenVirtualDiskFlags.OpenVirtualDiskFlagNone, parameters))
                {
                    vhd.Detach();
                }
            });
        }

        /// <summary>
        /// Uses the same short-lived, read-only handle as DetachVhdx and returns the device path
        /// the native API reports for the attached disk.
        /// </summary>
        public static string GetPhysicalPath(string diskPath)
        {
            string path = string.Empty;
            WrapException(() =>
            {
                var accessMask = VhdApi.VirtualDiskAccessMasks.VirtualDiskAccessFlagAttachRo
                                 | VhdApi.VirtualDiskAccessMasks.VirtualDiskAccessFlagGetInfo;
                var parameters = new VhdApi.OpenVirtualDiskParametersVersion1
                {
                    Version = VhdApi.OpenVirtualDiskVersion.Version1,
                    RWDepth = 1
                };

                using (var vhd = VirtualHardDisk.Open(diskPath, accessMask, VhdApi.OpenVirtualDiskFlags.OpenVirtualDiskFlagNone, parameters))
                {
                    path = vhd.GetPhysicalPath();
                }
            });
            return path;
        }

        /// <summary>
        /// Builds the fixed 255-head, 63-sector geometry from the virtual size and disk sector
        /// size, converts the logical sector to cylinder/head/sector through DiscUtils, and casts
        /// each part to ushort without a range check.
        /// </summary>
        public Tuple<ushort, ushort, ushort> TranslateSectorOffsetToChsTuple(ulong sectorOffset)
        {
            return WrapException(() =>
            {
                lock (_operationLock)
                {
                    Geometry diskGeometry = BuildDiskGeometry(Capacity, (uint)SectorSize);

                    var chs = diskGeometry.ToChsAddress((long)sectorOffset);
                    var chsTuple = new Tuple<ushort, ushort, ushort>((ushort)chs.Cylinder, (ushort)chs.Head, (ushort)chs.Sector);
                    return chsTuple;
                }
            });
        }

        /// <summary>
        /// Refuses when a snapshot already exists, so a disk made here has at most one child layer.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It's by design.")]
        public void TakeSnapshot(Func<object, int, bool> progressCallback, object progressCallbackData)
        {
            WrapException(() =>
            {
                lock (_operationLock)
                {
                    if (HasSnapshot)
                    {
                        throw new InvalidOperationException(VirtualizationLocalization.UnableToTakeNewSSWhenItsOutstand);
                    }

                    // Read before the handle is closed because the lazy size query would otherwise
                    // run against the closed handle.
                    var sectorSizeInBytes = _sizeInfo.Value.SectorSize;

                    // Closes the device stream and detaches before closing the handle, since the
                    // handle is about to be replaced.
                    ResetCurrentDiskLayer();
                    _vhd.Close();

                    var snapshotDiskPath = GetSnapshotDiskPath(BaseFileName);
                    // Removes a leftover file at the "-snapshot" path so creation does not collide
                    // with it.
                    DeleteIfExists(snapshotDiskPath);
                    _logger.Debug("Creating snapshot disk at path '{0}'", snapshotDiskPath);
                    // Capacity 0 and a parent path make a differencing disk; CreateVhdInternal
                    // also forces MaximumSize to 0 whenever a parent is given, so the size comes
                    // from the base.
                    _vhd = CreateVhdInternal(snapshotDiskPath, 0, sectorSizeInBytes, VhdApi.CreateVirtualDiskFlags.CreateVirtualDiskFlagNone, BaseFileName);
                    _layerPaths.Insert(0, snapshotDiskPath);
                    _currentTarget = VirtualDiskTarget.Snapshot;
                }
            });
        }

        /// <summary>
        /// Base deletes every layer file and the metadata sidecar and leaves the layer list empty;
        /// Snapshot deletes only layers above the base. Any device stream and attachment is
        /// released first in both cases.
        /// </summary>
        public void Delete(VirtualDiskTarget target)
        {
            WrapException(() =>
            {
                lock (_operationLock)
                {
                    ResetCurrentDiskLayer();
                    if (target == VirtualDiskTarget.Base)
                    {
                        // Captured before the loop because BaseFileName throws once the layer list
                        // is empty.
                        var baseDiskPath = BaseFileName;

                        // Make array copy to remove items during iteration.
                        var allLayers = _layerPaths.ToList();

                        _logger.Debug("The following disk snapshots will be deleted: '{0}'", string.Join(",", allLayers));
                        // The handle is closed before the files are deleted.
                        _vhd.Close();
                        foreach (var layer in allLayers)
                        {
                            File.Delete(layer);
                            _layerPaths.Remove(layer);
                        }

                        var metadataDiskPath = GetCustomMetadataPath(baseDiskPath);

                        DeleteIfExists(metadataDiskPath);
                    }
                    else if (target == VirtualDiskTarget.Snapshot)
                    {
                        if (HasSnapshot)
                        {
                            // Takes layers from the front until the first one matching the base
                            // path (case-insensitive), i.e. every snapshot above the base.
                            var snapshotDiskPath = _layerPaths.TakeWhile(x => string.Compare(BaseFileName, x, StringComparison.OrdinalIgnoreCase) != 0).ToList();
                            _logger.Debug("The following disk snapshots will be deleted: '{0}'", string.Join(",", snapshotDiskPath));

                            // The handle is closed only when it belongs to a snapshot; a handle
                            // opened on the base stays open.
                            if (_currentTarget == VirtualDiskTarget.Snapshot)
                            {
                                _vhd.Close();
                            }

                            foreach (var snapshot in snapshotDiskPath)
                            {
                                _layerPaths.Remove(snapshot);
                                File.Delete(snapshot);
                            }
                        }
                        else
                        {
                            _logger.Warn("Virtual disk '{0}' does not have a snapshot. Cannot delete its snapshot.", BaseFileName);
                        }
                    }
                    else
                    {
                        var exceptionMessage = SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.VirtualDiskTargetUnknownCouldntOperateDelete, target);
                        throw new InvalidOperationException(exceptionMessage);
                    }
                }
            });
        }

        /// <summary>
        /// File location reads the XML sidecar (creating an empty one if missing) and returns null
        /// when the key is absent; any other location searches the in-disk payload stored under the
        /// key's hashed GUID.
        /// </summary>
        public string ReadCustomMetadata(VirtualDiskTarget target, string key, VirtualDiskCustomMetadataLocation metadataLocation = VirtualDiskCustomMetadataLocation.File)
        {
            if (metadataLocation == VirtualDiskCustomMetadataLocation.File)
            {
                return WrapException(() =>
                {
                    lock (_operationLock)
                    {
                        var metaData = ReadCustomMetadata();
                        string value;
                        metaData.CustomMetadata.TryGetValue(key, out value);
                        return value;
                    }
                });
            }

            return WrapException(() =>
            {
                var wrappedKey = new StringWrapper(key);
                StringWrapper wrappedValue;
                TryReadCustomMetadata(wrappedKey, out wrappedValue);
                return wrappedValue.Value;
            });
        }

        /// <summary>
        /// File location overwrites an existing key in the XML sidecar; the in-disk path appends a
        /// new record and throws ArgumentException when the key is already present.
        /// </summary>
        public void WriteCustomMetadata(VirtualDiskTarget target, string key, string value, VirtualDiskCustomMetadataLocation metadataLocation = VirtualDiskCustomMetadataLocation.File)
        {
            if (metadataLocation == VirtualDiskCustomMetadataLocation.File)
            {
                WrapException(() =>
                {
                    lock (_operationLock)
                    {
                        var metaData = ReadCustomMetadata();
                        metaData.CustomMetadata[key] = value;
                        WriteCustomMetadata(metaData);
                    }
                });
                return;
            }

            var wrappedKey = new StringWrapper(key);
            var wrappedVal = new StringWrapper(value);
            WrapException(() =>
            {
                lock (_operationLock)
                {
                    WriteCustomMetadata(wrappedKey, wrappedVal);
                }
            });
        }

        /// <summary>
        /// Reads sectorLength sectors starting at sectorOffset into the start of buffer.Block,
        /// attaching the disk for sector I/O on first use; bytesPerSector comes from the caller,
        /// not from the disk.
        /// </summary>
        public void Read(VirtualDiskTarget target, ulong sectorOffset, ulong sectorLength, ulong bytesPerSector, IBuffer<byte> buffer)
        {
            WrapException(() =>
            {
                // Rejects any target other than the one this instance was opened on, so the
                // branches below reattach only when no stream is open yet.
                CheckTarget(target);

                lock (_operationLock)
                {
                    if (target == VirtualDiskTarget.Base)
                    {
                        if (_currentTarget != VirtualDiskTarget.Base || _currentDiskLayer == null)
                        {
                            ResetCurrentDiskLayer();
                            this.AttachVhd(target);
                        }
                    }
                    else if (target == VirtualDiskTarget.Snapshot)
                    {
                        if (_currentTarget != VirtualDiskTarget.Snapshot || _currentDiskLayer == null)
                        {
                            ResetCurrentDiskLayer();
                            // With only the base layer there is nothing to read from; with more
                            // than two, the attached handle is the newest layer, so reads go
                            // through it.
                            var sscount = _layerPaths.Count();
                            if (sscount == 1)
                            {
                                var exceptionMessage = SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.CannotReadDataFromSSSinceVDiskHavntSS);
                                throw new InvalidOperationException(exceptionMessage);
                            }
                            if (sscount > 2)
                            {
                                _logger.Warn("Virtual disk has '{0}' snapshots so could not determine which snapshot should be taken to perform read. Will use last snapshot in a chain", sscount - 1);
                            }
                            this.AttachVhd(target);
                        }
                    }
                    else
                    {
                        var exceptionMessage = SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.VirtualDiskTargetUnknownCouldntOperateRead, target);
                        throw new InvalidOperationException(exceptionMessage);
                    }

                    // For example sectorOffset 2048 and sectorLength 8 at 512 bytes per sector
                    // give byteOffset 1,048,576 and byteLen 4,096, checked against the virtual
                    // size and then against the buffer length.
                    var byteOffset = (long)(sectorOffset * bytesPerSector);
                    var byteLen = (long)(sectorLength * bytesPerSector);
                    if ((ulong)(byteOffset + byteLen) > Capacity)
                    {
                        var exceptionMessage = SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.SumByteOffsetAndByteLenGreaterStreamLen, byteOffset, byteLen, Capacity);
                        throw new InvalidOperationException(exceptionMessage);
                    }

                    if (byteLen > (long)buffer.Length)
                    {
                        var exceptionMessage = SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.ByteLenIsGreaterBufferLen, byteLen, buffer.Length);
                        throw new InvalidOperationException(exceptionMessage);
                    }

                    _currentDiskLayer.Seek(byteOffset, SeekOrigin.Begin);
                    // One Read call fills the buffer from index 0; a short read is reported as an
                    // error, not retried.
                    var bytesRead = _currentDiskLayer.Read(buffer.Block, 0, (int)byteLen);
                    if(bytesRead != byteLen)
                    {
                        var exceptionMessage = SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.ByteLenIsntEqualActualNumbOfBytesReadFromDisk, byteLen, bytesRead);
                        throw new InvalidOperationException(exceptionMessage);
                    }
                }
            });
        }

        /// <summary>
        /// Same target, attach and range checks as Read, then one write of byteLen bytes from the
        /// start of buffer.Block at the computed byte offset.
        /// </summary>
        public void Write(VirtualDiskTarget target, ulong sectorOffset, ulong sectorLength, ulong bytesPerSector, IBuffer<byte> buffer)
        {
            WrapException(() =>
            {
                CheckTarget(target);

                lock (_operationLock)
                {
                    if (target == VirtualDiskTarget.Base)
                    {
                        if (_currentTarget != VirtualDiskTarget.Base || _currentDiskLayer == null)
                        {
                            ResetCurrentDiskLayer();
                            this.AttachVhd(target);
                        }
                    }
                    else if (target == VirtualDiskTarget.Snapshot)
                    {
                        // The Snapshot target needs at least one layer above the base; with
                        // several, writes go through the newest layer's handle.
                        if (_currentTarget != VirtualDiskTarget.Snapshot || _currentDiskLayer == null)
                        {
                            ResetCurrentDiskLayer();
                            var sscount = _layerPaths.Count();
                            if (sscount == 1)
                            {
                                var exceptionMessage = SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.VirtDiskDoesntHaveAnySSSoCannotWrite);
                                throw new InvalidOperationException(exceptionMessage);
                            }
                            if (sscount > 2)
                            {
                                _logger.Warn("Virtual disk '{0}' has '{1}' snapshots so could not determine which snapshot should be taken to perform write. Will use last snapshot in a chain", BaseFileName, sscount - 1);
                            }
                            this.AttachVhd(target);
                        }
                    }
                    else
                    {
                        var exceptionMessage = SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.VirtualDiskTargetUnknownCouldntOperateWrite, target);
                        throw new InvalidOperationException(exceptionMessage);
                    }

                    var byteOffset = (long)(sectorOffset * bytesPerSector);
                    var byteLen = (long)(sectorLength * bytesPerSector);
                    if ((ulong)(byteOffset + byteLen) > Capacity)
                    {
                        var exceptionMessage = SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.SumByteOffsetAndByteLenGreaterStreamLen, byteOffset, byteLen, Capacity);
                        throw new InvalidOperationException(exceptionMessage);
                    }

                    if (byteLen > (long)buffer.Length)
                    {
                        var exceptionMessage = SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.ByteLenIsGreaterBufferLen, byteLen, buffer.Length);
                        throw new InvalidOperationException(exceptionMessage);
                    }

                    _currentDiskLayer.Seek(byteOffset, SeekOrigin.Begin);
                    // FileStream.Write either writes all byteLen bytes or throws, so no count
                    // check follows as it does in Read.
                    _currentDiskLayer.Write(buffer.Block, 0, (int)byteLen);
                }
            });
        }

        /// <summary>
        /// Does nothing; each Write already goes straight to the open device stream.
        /// </summary>
        public void BeginBatch(VirtualDiskTarget target)
        {
        }

        /// <summary>
        /// Does nothing, matching BeginBatch.
        /// </summary>
        public void EndBatch()
        {
        }

        /// <summary>
        /// DiskDataAccumulator splits the stream into write commands, and each one goes through
        /// Write, so every command gets the same target and range checks.
        /// </summary>
        public void WriteStream(VirtualDiskTarget target, MemoryStream stream)
        {
            DiskDataAccumulator.ForEachWriteCommand(
                stream,
                diskWriteCommand => Write(target, diskWriteCommand.SectorOffset, diskWriteCommand.SectorLength, diskWriteCommand.SectorSize, diskWriteCommand.Buffer),
                true);
        }

        /// <summary>
        /// Closes the device stream and detaches before disposing the handle; unlike the sector
        /// operations, it does not take _operationLock.
        /// </summary>
        public void Dispose()
        {
            ResetCurrentDiskLayer();
            _vhd.Dispose();
        }

        /// <summary>
        /// If "&lt;name&gt;-snapshot" exists beside the disk it opens that file, records layers as
        /// [snapshot, base] and targets Snapshot; otherwise it opens the disk itself as a single
        /// Base layer.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It's by design.")]
        private static NativeVhdVirtualDisk OpenExistingInternal(string diskPath, VhdApi.VirtualDiskAccessMasks mask, bool metadataReadOnly = false)
        {
            return WrapException(() =>
            {
                var snapshotDiskPath = GetSnapshotDiskPath(diskPath);

                if (File.Exists(snapshotDiskPath))
                {
                    _logger.Debug("Disk '{0}' has previously created snapshot '{1}'. Will use it", diskPath, snapshotDiskPath);
                }
                else
                {
                    snapshotDiskPath = string.Empty;
                }

                // Declared dynamic so the single Open call below binds at run time to whichever
                // parameter struct was chosen.
                dynamic parameters;

                if (metadataReadOnly)
                {
                    parameters = new VhdApi.OpenVirtualDiskParametersVersion2
                    {
                        Version = VhdApi.OpenVirtualDiskVersion.Version2,
                        ReadOnly = true,
                        GetInfoOnly = true,
                    };
                }
                else
                {
                    parameters = new VhdApi.OpenVirtualDiskParametersVersion1
                    {
                        Version = VhdApi.OpenVirtualDiskVersion.Version1,
                        RWDepth = 1
                    };
                }

                IVirtualHardDisk vhd;
                var layers = new List<string>();

                if (!string.IsNullOrEmpty(snapshotDiskPath))
                {
                    vhd = VirtualHardDisk.Open(snapshotDiskPath, mask, VhdApi.OpenVirtualDiskFlags.OpenVirtualDiskFlagNone, parameters);
                    layers.Add(snapshotDiskPath);
                }
                else
                {
                    vhd = VirtualHardDisk.Open(diskPath, mask, VhdApi.OpenVirtualDiskFlags.OpenVirtualDiskFlagNone, parameters);
                }

                layers.Add(diskPath);

                var id = vhd.GetDiskIdentifier();
                return new NativeVhdVirtualDisk(vhd, layers, string.IsNullOrEmpty(snapshotDiskPath) ? VirtualDiskTarget.Base : VirtualDiskTarget.Snapshot, id);
            });
        }

        /// <summary>
        /// Logs the failing delegate's method name at debug level and rethrows everything,
        /// including a VhdException from a nested wrapped call, as a new VhdException that keeps
        /// the original as inner exception.
        /// </summary>
        private static void WrapException(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                _logger.DebugException(ex, "Operation '{0}' with VHD failed.", action.Method.Name);
                throw new VhdException(VirtualizationLocalization.OperWithVhdVirtualDiskFailed, ex);
            }
        }

        /// <summary>
        /// Value-returning form of the wrapper above, with the same logging and the same rethrow as
        /// VhdException.
        /// </summary>
        private static T WrapException<T>(Func<T> func)
        {
            try
            {
                return func();
            }
            catch (Exception ex)
            {
                _logger.DebugException(ex, "Operation '{0}' with VHD failed.", func.Method.Name);
                throw new VhdException(VirtualizationLocalization.OperWithVhdVirtualDiskFailed, ex);
            }
        }

        /// <summary>
        /// Creates a disk file of the device type given by its extension: .vhdx uses version-2
        /// parameters and no access mask, and anything else uses version-1 parameters, full access
        /// and the VHD size limit.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It's by design.")]
        private static IVirtualHardDisk CreateVhdInternal(string diskPath, ulong capacity, uint bytesPerSector, VhdApi.CreateVirtualDiskFlags flags, string parentPath = null)
        {
            var isVhdx = IsVhdxPath(diskPath);

            var storageType = new VhdApi.VirtualStorageType
            {
                DeviceId = isVhdx ? VhdApi.VirtualStorageTypeDeviceType.VirtualStorageTypeDeviceVHDX : VhdApi.VirtualStorageTypeDeviceType.VirtualStorageTypeDeviceVHD,
                VendorId = VirtualHardDisk.MicrosoftVendorId
            };

            // The two parameter structs are different types with the same field names, so dynamic
            // lets the parent-path step below set fields on either one.
            dynamic parameters;
            if (isVhdx)
            {
                parameters = new VhdApi.CreateVirtualDiskParametersVersion2
                {
                    Version = VhdApi.CreateVirtualDiskVersion.CreateVirtualDiskVersion2,
                    MaximumSize = capacity,
                    BlockSizeInBytes = 0,
                    SectorSizeInBytes = bytesPerSector,
                    OpenFlags = VhdApi.OpenVirtualDiskFlags.OpenVirtualDiskFlagNone
                };
            }
            else
            {
                // Runs before MaximumSize is zeroed for a child disk, so a differencing VHD
                // created with capacity 0 always passes.
                ValidateVhdSize(capacity);
                parameters = new VhdApi.CreateVirtualDiskParametersVersion1
                {
                    Version = VhdApi.CreateVirtualDiskVersion.CreateVirtualDiskVersion1,
                    MaximumSize = capacity,
                    BlockSizeInBytes = 0,
                    SectorSizeInBytes = bytesPerSector,
                };
            }

            if (!string.IsNullOrEmpty(parentPath))
            {
                // A child disk takes its size from the parent, so any capacity passed in is
                // discarded here.
                parameters.MaximumSize = 0;
                parameters.ParentPath = parentPath;
            }

            // The VHDX path creates with no access mask; the VHD path creates with full access.
            var accessMasks = isVhdx ? VhdApi.VirtualDiskAccessMasks.VirtualDiskAccessFlagNone : VhdApi.VirtualDiskAccessMasks.VirtualDiskAccessFlagAll;
            return VirtualHardDisk.Create(storageType, diskPath, accessMasks, flags, parameters);
        }

        /// <summary>
        /// Throws VhdException with the size formatted for display when the capacity exceeds
        /// MaxVhdSize.
        /// </summary>
        private static void ValidateVhdSize(ulong changedCapacity)
        {
            if (changedCapacity > MaxVhdSize)
            {
                var message = SafeFormatter.Format(CultureInfo.CurrentCulture, VirtualizationLocalization.MaximumVhdSizeViolated, BytesFormatter.Format((long)changedCapacity));
                throw new VhdException(message);
            }
        }

        private static void DeleteIfExists(string diskPath)
        {
            if (File.Exists(diskPath))
            {
                File.Delete(diskPath);
            }
        }

        /// <summary>
        /// DiscUtils geometry from capacity with 255 heads, 63 sectors per track and the given
        /// sector size.
        /// </summary>
        private static Geometry BuildDiskGeometry(ulong capacity, ulong bytesPerSector)
        {
            Geometry diskGeometry = new Geometry((long) capacity, DefaultHeadsPerCylinder, DefaultSectorsPerHead, (int)bytesPerSector);
            return diskGeometry;
        }

        /// <summary>
        /// "dir\disk.vhdx" maps to "dir\disk-snapshot.vhdx"; any non-.vhdx extension, e.g.
        /// "disk.img", maps to "disk-snapshot.vhd".
        /// </summary>
        private static string GetSnapshotDiskPath(string baseFileName)
        {
            var diskPath = Path.Combine(Path.GetDirectoryName(baseFileName), Path.GetFileNameWithoutExtension(baseFileName) + "-snapshot" + (IsVhdxPath(baseFileName) ? ".vhdx" : ".vhd"));
            return diskPath;
        }

        /// <summary>
        /// "dir\disk.vhd" maps to "dir\disk-custommetadata.xml"; the extension is dropped, so
        /// disk.vhd and disk.vhdx in one folder share a sidecar.
        /// </summary>
        private static string GetCustomMetadataPath(string baseFileName)
        {
            var diskPath = Path.Combine(Path.GetDirectoryName(baseFileName), Path.GetFileNameWithoutExtension(baseFileName) + "-custommetadata.xml");
            return diskPath;
        }

        /// <summary>
        /// Case-insensitive match on the extension alone, so ".VHDX" counts but ".avhdx" does not.
        /// </summary>
        private static bool IsVhdxPath(string path)
        {
            return ".vhdx".Equals(Path.GetExtension(path), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Interprets the first four bytes as a uint in the machine's byte order and throws when
        /// they are not the magic number; a payload shorter than four bytes makes the copy throw
        /// instead.
        /// </summary>
        private static void VerifyMetadataPayloadMagicNumber(byte[] payload)
        {
            var offset = 0;
            var integerSize = sizeof(uint);
            var numArr = new byte[integerSize];
            Buffer.BlockCopy(payload, offset, numArr, 0, integerSize);
            var num = BitConverter.ToUInt32(numArr, 0);
            if (num != MetadataMagicNumber)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, VirtualizationLocalization.MetadataCorrupted));
            }
        }

        /// <summary>
        /// Walks the payload after the four-byte magic; each record is key size, value size, key
        /// bytes and value bytes. Records are unmarshalled one at a time, and the first key equal
        /// to the one sought returns its value.
        /// </summary>
        private static bool TryFindValueInMetadataPayload<TKey, TValue>(TKey key, byte[] payload, out TValue value)
            where TKey : struct
            where TValue : struct
        {
            var integerSize = sizeof(int);
            var totalOffset = integerSize;
            var keyStructSizeRuntime = new byte[integerSize];
            var valueStructSizeRuntime = new byte[integerSize];
            var offset = totalOffset;
            // With 4-byte keys and 8-byte values each record is 20 bytes, so records start at
            // offsets 4, 24, 44 and so on until the payload ends.
            while (offset < payload.Length)
            {
                Buffer.BlockCopy(payload, offset, keyStructSizeRuntime, 0, integerSize);
                var keyStructSizeRuntimeS = BitConverter.ToInt32(keyStructSizeRuntime, 0);
                offset += integerSize;

                Buffer.BlockCopy(payload, offset, valueStructSizeRuntime, 0, integerSize);
                var valueStructSizeRuntimeS = BitConverter.ToInt32(valueStructSizeRuntime, 0);
                offset += integerSize;

                var keyRawStruct = new byte[keyStructSizeRuntimeS];
                Buffer.BlockCopy(payload, offset, keyRawStruct, 0, keyStructSizeRuntimeS);
                var keyPtr = Marshal.AllocHGlobal(keyStructSizeRuntimeS);
                Marshal.Copy(keyRawStruct, 0, keyPtr, keyStructSizeRuntimeS);
                var foundKey = Marshal.PtrToStructure<TKey>(keyPtr);
                Marshal.FreeHGlobal(keyPtr);
                offset += keyStructSizeRuntimeS;

                var valueRawStruct = new byte[valueStructSizeRuntimeS];
                Buffer.BlockCopy(payload, offset, valueRawStruct, 0, valueStructSizeRuntimeS);
                var valuePtr = Marshal.AllocHGlobal(valueStructSizeRuntimeS);
                Marshal.Copy(valueRawStruct, 0, valuePtr, valueStructSizeRuntimeS);
                var foundValue = Marshal.PtrToStructure<TValue>(valuePtr);
                Marshal.FreeHGlobal(valuePtr);
                offset += valueStructSizeRuntimeS;

                // Equals on the boxed structs decides the match, so two different keys that hash
                // to the same GUID still find their own records.
                if (key.Equals(foundKey))
                {
                    value = foundValue;
                    return true;
                }
            }

            value = default(TValue);
            return false;
        }

        /// <summary>
        /// Marshals the key to bytes, pads them with zeros to a multiple of 16 and XORs each
        /// 16-byte block together to form the GUID. A 20-byte key pads to 32 bytes, so byte i is
        /// b[i] ^ b[i+16], and bytes 4 to 15 stay unchanged because they meet padding.
        /// </summary>
        private static Guid GetHashGuid<TKey>(TKey key)
            where TKey : struct
        {
            var keyStructSizeRuntime = Marshal.SizeOf(key);
            var ceiledDivMod16 = (keyStructSizeRuntime + 16 - 1) / 16;
            var keyStructSizeRuntimeMod16Ceiled = ceiledDivMod16 * 16;
            var keyStructAsBytes = new byte[keyStructSizeRuntimeMod16Ceiled];
            var keyPtr = Marshal.AllocHGlobal(keyStructSizeRuntime);
            Marshal.StructureToPtr(key, keyPtr, false);
            Marshal.Copy(keyPtr, keyStructAsBytes, 0, keyStructSizeRuntime);
            Marshal.FreeHGlobal(keyPtr);

            byte[] guidBytes = new byte[16];
            for (int i = 0; i < 16; ++i)
            {
                for (int tmp = i; tmp < keyStructSizeRuntimeMod16Ceiled; tmp += 16)
                {
                    guidBytes[i] ^= keyStructAsBytes[tmp];
                }
            }

            return new Guid(guidBytes);
        }

        /// <summary>
        /// Keys whose folded GUIDs coincide share one metadata item, so each item holds a growing
        /// list of records instead of a single value.
        /// </summary>
        private void WriteCustomMetadata<TKey, TValue>(TKey key, TValue value)
            where TKey : struct
            where TValue : struct
        {
            var keyData = GetHashGuid(key);
            var existingMetaData = _vhd.ReadCustomMetadata(keyData);
            var integerSize = sizeof(int);
            var keyStructSizeRuntime = Marshal.SizeOf(key);
            var valueStructSizeRuntime = Marshal.SizeOf(value);
            // First record under this GUID: the payload is the magic, both sizes, then key and
            // value, e.g. 4 + 4 + 4 + 4 + 8 = 24 bytes for a 4-byte key and 8-byte value.
            if (existingMetaData == null)
            {
                var metaDataRecordSize = integerSize + integerSize + integerSize + keyStructSizeRuntime + valueStructSizeRuntime;
                existingMetaData = new byte[metaDataRecordSize];
                Buffer.BlockCopy(BitConverter.GetBytes(MetadataMagicNumber), 0, existingMetaData, 0, integerSize);
                Buffer.BlockCopy(BitConverter.GetBytes(keyStructSizeRuntime), 0, existingMetaData, integerSize, integerSize);
                Buffer.BlockCopy(BitConverter.GetBytes(valueStructSizeRuntime), 0, existingMetaData, integerSize + integerSize, integerSize);
                var keyPtr = Marshal.AllocHGlobal(keyStructSizeRuntime);
                Marshal.StructureToPtr(key, keyPtr, false);
                var keyStructAsBytes = new byte[keyStructSizeRuntime];
                Marshal.Copy(keyPtr, keyStructAsBytes, 0, keyStructSizeRuntime);
                Marshal.FreeHGlobal(keyPtr);
                Buffer.BlockCopy(keyStructAsBytes, 0, existingMetaData, integerSize + integerSize + integerSize, keyStructSizeRuntime);

                var valuePtr = Marshal.AllocHGlobal(valueStructSizeRuntime);
                Marshal.StructureToPtr(value, valuePtr, false);
                var valueStructAsBytes = new byte[valueStructSizeRuntime];
                Marshal.Copy(valuePtr, valueStructAsBytes, 0, valueStructSizeRuntime);
                Marshal.FreeHGlobal(valuePtr);
                Buffer.BlockCopy(valueStructAsBytes, 0, existingMetaData, integerSize + integerSize + integerSize + keyStructSizeRuntime, valueStructSizeRuntime);
            }
            else
            {
                // An existing payload must carry the magic number before it is searched or
                // extended.
                VerifyMetadataPayloadMagicNumber(existingMetaData);
                TValue foundValue;
                var found = TryFindValueInMetadataPayload(key, existingMetaData, out foundValue);

                if (found)
                {
                    throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, VirtualizationLocalization.EntryWithTheSameKeyAlreadyExists));
                }

                // Appends one record after the old bytes: old length plus two size fields plus the
                // key and value sizes.
                var metaDataRecordSize = existingMetaData.Length + integerSize + integerSize + keyStructSizeRuntime + valueStructSizeRuntime;
                var newExistingMetaData = new byte[metaDataRecordSize];
                Buffer.BlockCopy(existingMetaData, 0, newExistingMetaData, 0, existingMetaData.Length);
                Buffer.BlockCopy(BitConverter.GetBytes(keyStructSizeRuntime), 0, newExistingMetaData, existingMetaData.Length, integerSize);
                Buffer.BlockCopy(BitConverter.GetBytes(valueStructSizeRuntime), 0, newExistingMetaData, existingMetaData.Length + integerSize, integerSize);

                var keyPtr = Marshal.AllocHGlobal(keyStructSizeRuntime);
                Marshal.StructureToPtr(key, keyPtr, true);
                var keyStructAsBytes = new byte[keyStructSizeRuntime];
                Marshal.Copy(keyPtr, keyStructAsBytes, 0, keyStructSizeRuntime);
                Marshal.FreeHGlobal(keyPtr);
                Buffer.BlockCopy(keyStructAsBytes, 0, newExistingMetaData, existingMetaData.Length + integerSize + integerSize, keyStructSizeRuntime);

                var valuePtr = Marshal.AllocHGlobal(valueStructSizeRuntime);
                Marshal.StructureToPtr(value, valuePtr, true);
                var valueStructAsBytes = new byte[valueStructSizeRuntime];
                Marshal.Copy(valuePtr, valueStructAsBytes, 0, valueStructSizeRuntime);
                Marshal.FreeHGlobal(valuePtr);
                Buffer.BlockCopy(valueStructAsBytes, 0, newExistingMetaData, existingMetaData.Length + integerSize + integerSize + keyStructSizeRuntime, valueStructSizeRuntime);
                existingMetaData = newExistingMetaData;

                // Removes the old item so that the single write below stores the combined payload
                // under the same GUID.
                _vhd.DeleteCustomMetadata(keyData);
            }

            _vhd.WriteCustomMetadata(keyData, existingMetaData);
        }

        /// <summary>
        /// Missing item means the key was never written: value is default and the result is false;
        /// otherwise the payload is verified and searched.
        /// </summary>
        private bool TryReadCustomMetadata<TKey, TValue>(TKey key, out TValue value)
            where TKey : struct
            where TValue : struct
        {
            var keyData = GetHashGuid(key);
            var existingMetaData = _vhd.ReadCustomMetadata(keyData);
            if (existingMetaData == null)
            {
                value = new TValue();
                return false;
            }

            VerifyMetadataPayloadMagicNumber(existingMetaData);
            return TryFindValueInMetadataPayload(key, existingMetaData, out value);
        }

        /// <summary>
        /// Attaches the current handle for sector I/O and opens its physical device path for
        /// read/write; _currentTarget changes only after the stream opens.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "FileStream will close it.")]
        private void AttachVhd(VirtualDiskTarget target)
        {
            VhdApi.AttachVirtualDiskParameters attachParameters = new VhdApi.AttachVirtualDiskParameters
            {
                Version = VhdApi.AttachVirtualDiskVersion.AttachVirtualDiskVersion1,
            };

            // Connects to the Windows storage WMI namespace to read and change the policy applied
            // to newly arriving disks.
            IWmi wmi = new WmiFactory().Create(@"\root\Microsoft\Windows\Storage", AuthenticationLevel.Default);
            var sethost = new WmiStorageSetting(wmi);
            var oldpolicy = sethost.GetNewDiskPolicy();
            try
            {
                // New disks stay offline while attaching, and the disk is then taken offline but
                // writable, so raw writes go through the device path.
                sethost.SetNewDiskPolicy(NewDiskPolicy.OfflineAll);
                _vhd.Attach(_attachFlags, attachParameters);
                // Set before TakeOfflineWritable so that if that step throws,
                // ResetCurrentDiskLayer still detaches the disk.
                _isAttached = true;
                _vhd.TakeOfflineWritable();
            }
            finally
            {
                // The earlier policy is restored whether or not the attach steps succeeded.
                sethost.SetNewDiskPolicy(oldpolicy);
            }

            var path = _vhd.GetPhysicalPath();
            // The handle allows read and write and shares read only; an invalid handle becomes a
            // Win32Exception from the last error code.
            var fileHandle = NativeMethods.CreateFileForStream(path, NativeTypes.FileAccess.GenericRead | NativeTypes.FileAccess.GenericWrite,
                                                      NativeTypes.FileShare.Read, IntPtr.Zero, NativeTypes.CreationDisposition.OpenExisting,
                                                      FileAttributes.Normal,
                                                      IntPtr.Zero);

            if (fileHandle.IsInvalid)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            _currentTarget = target;
            _currentDiskLayer = new FileStream(fileHandle, FileAccess.ReadWrite);
        }

        /// <summary>
        /// Flushes and closes the stream before detaching, so buffered writes reach the device
        /// while it is still attached; a repeat call does nothing because both fields are cleared.
        /// </summary>
        private void ResetCurrentDiskLayer()
        {
            if (_currentDiskLayer != null)
            {
                _currentDiskLayer.Flush();
                _currentDiskLayer.Close();
                _currentDiskLayer = null;
            }

            if (_isAttached)
            {
                _vhd.Detach();
                _isAttached = false;
            }
        }

        /// <summary>
        /// Always uses the base layer's sidecar, so metadata follows the base disk even while a
        /// snapshot is current; a missing file is first written empty so the open below succeeds.
        /// </summary>
        private VhdCustomMetadata ReadCustomMetadata()
        {
            var metaDataPath = GetCustomMetadataPath(BaseFileName);
            if (!File.Exists(metaDataPath))
            {
                var customMetadata = new VhdCustomMetadata();
                WriteCustomMetadata(customMetadata);
            }

            var serializer = new DataContractSerializer(typeof(VhdCustomMetadata));
            using (var file = File.OpenRead(metaDataPath))
            {
                var result = (VhdCustomMetadata)serializer.ReadObject(file);
                return result;
            }
        }

        /// <summary>
        /// File.Create truncates any existing sidecar, so the whole metadata object is rewritten on
        /// every save.
        /// </summary>
        private void WriteCustomMetadata(VhdCustomMetadata customMetadata)
        {
            var metaDataPath = GetCustomMetadataPath(BaseFileName);
            var serializer = new DataContractSerializer(customMetadata.GetType());

            using (var stream = File.Create(metaDataPath))
            {
                serializer.WriteObject(stream, customMetadata);
            }
        }

        /// <summary>
        /// Switching between base and snapshot is not done here; the caller must open the wanted
        /// layer through a factory.
        /// </summary>
        private void CheckTarget(VirtualDiskTarget target)
        {
            if (_currentTarget != target)
            {
                throw new InvalidOperationException("This scenario is not supported. You should open required base disk or snapshot directly.");
            }
        }
    }
}
