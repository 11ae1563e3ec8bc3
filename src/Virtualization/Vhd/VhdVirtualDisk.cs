/*
 * Keeps a VHD disk as a stack of files in DiscUtils: a fixed or dynamic base file, at most one
 * differencing snapshot file on top of it, and an XML metadata file beside the base. An instance
 * built with only an id acts as a factory. Create and Open build a new instance through
 * CreateDiskInstance and give it that id through WithId. Reads and writes go to the top layer's
 * content stream. TakeSnapshot adds a layer over the base, and Delete either drops the snapshot,
 * discarding whatever was written to it, or removes every file. Create, Open, snapshot, delete,
 * metadata and I/O calls go through WrapException, which turns any failure into a VhdException.
 * File access, path rules and the size limit are virtual so that subclasses can keep the files
 * elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using DiscUtils;
using DiscUtils.Streams;
using DiscUtils.Vhd;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.Utilities;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Common.Implementation.Virtualization.Vhd
{
    /// <summary>
    /// VHD disk in managed code over DiscUtils' VHD support, the sibling of
    /// <see cref="NativeVhdVirtualDisk"/>: a fixed or dynamic base file, once a snapshot is taken a
    /// "-snapshot" differencing layer over it, and custom metadata in an XML side file beside the
    /// base. The files are local files; subclasses keep them elsewhere.
    /// </summary>
    public class VhdVirtualDisk : IVhdVirtualDisk
    {
        protected const string VhdExtension = ".vhd";
        protected const string CustomMetadataSuffix = "-custommetadata.xml";

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Create never goes above this cap, reached through MaxDiskSizeInBytes so that a subclass
        /// can replace it. The cap limits both the geometry rounding and the final check.
        /// </summary>
        private const ulong MaxVhdSize = 2190433320960ul;
        /// <summary>
        /// Create rounds sizes with this head and sector geometry, and
        /// TranslateSectorOffsetToChsTuple uses the same geometry.
        /// </summary>
        private const int DefaultHeadsPerCylinder = 255;
        private const int DefaultSectorsPerHead = 63;
        /// <summary>
        /// A preallocated file is requested at capacity plus this trailing footer.
        /// </summary>
        private const int VhdFooterSize = 512;

        /// <summary>
        /// TakeSnapshot, Delete, the metadata calls, Read, Write and Dispose take this lock, so a
        /// layer change cannot interleave with I/O. Create, Open and
        /// TranslateSectorOffsetToChsTuple do not take it.
        /// </summary>
        private readonly object _operationLock = new object();

        /// <summary>
        /// Topmost layer first: the snapshot, when there is one, then the base.
        /// </summary>
        private readonly List<string> _layerPaths = new List<string>();
        /// <summary>
        /// This is null on a factory instance and after Dispose. It is replaced by TakeSnapshot and
        /// by Delete of the snapshot.
        /// </summary>
        private Disk _disk;

        /// <summary>
        /// This is the factory form: it holds no disk, and a non-default id is passed on to every
        /// disk it creates or opens.
        /// </summary>
        internal VhdVirtualDisk(Guid id = default(Guid))
        {
            Id = id;
        }

        /// <summary>
        /// The layer paths must be in the same top-first order as the disk's layers, because
        /// BaseFileName and SnapshotFileName index this list.
        /// </summary>
        internal VhdVirtualDisk(Disk underlyingVhdDisk, IEnumerable<string> layers, Guid id = default(Guid))
        {
            _disk = underlyingVhdDisk;
            // The layer paths are copied, so the caller's list is not shared.
            _layerPaths.AddRange(layers);
            // Without an identifier given, the disk is known by the unique id in its base file's footer.
            Id = id == default(Guid) ? ((DiskImageFile)_disk.Layers.Last()).UniqueId : id;
        }

        public Guid Id { get; set; }

        public bool HasSnapshot
        {
            get { return _layerPaths.Count > 1; }
        }

        public ulong SectorSize
        {
            get { return (ulong)_disk.SectorSize; }
        }

        /// <summary>
        /// Integer division: for example, 1073741824 bytes at 512-byte sectors gives 2097152
        /// sectors.
        /// </summary>
        public ulong TotalSectorCapacity
        {
            get { return (ulong)_disk.Capacity / SectorSize; }
        }

        public string BaseFileName
        {
            // After Delete of the base the list is empty, and Last then throws.
            get { return _layerPaths.Last(); }
        }

        public string SnapshotFileName
        {
            // This returns an empty string, never null, when there is no snapshot.
            get { return HasSnapshot ? _layerPaths.First() : string.Empty; }
        }

        protected virtual ulong MaxDiskSizeInBytes
        {
            get { return MaxVhdSize; }
        }

        /// <summary>
        /// GetFileName and GetPathWithoutExtension split paths on this character, so a subclass
        /// storing files elsewhere can use its own separator.
        /// </summary>
        protected virtual char PathSeparator
        {
            get { return Path.DirectorySeparatorChar; }
        }

        /// <summary>
        /// Creates the base file, fixed when preallocated, else dynamic, removing any snapshot and
        /// metadata left by an earlier disk of that path.
        /// </summary>
        internal VhdVirtualDisk Create(string diskPath, ulong capacity, ulong bytesPerSector, bool containsBootSystemVolume, bool preallocate)
        {
            // Any old metadata, snapshot and base files at this path are removed first, so a later
            // Open cannot pick up a snapshot from a different disk.
            return WrapException(() =>
            {
                DeleteIfExists(GetCustomMetadataPath(diskPath));
                DeleteIfExists(GetSnapshotDiskPath(diskPath));
                DeleteIfExists(diskPath);

                // As on the native disk: a size that is no multiple of 8 KiB, or a boot disk, is
                // rounded up to one whole cylinder of the 255-head, 63-sector geometry past its own.
                if (capacity % 8192 != 0 || (containsBootSystemVolume && capacity < MaxDiskSizeInBytes))
                {
                    // Example: 10,000,000 bytes at 512-byte sectors is not a multiple of 8192.
                    // Geometry gives 1 cylinder, so the new size is ((1+1)*255*63-1)*512 =
                    // 16,450,048, which is one sector short of two full cylinders.
                    var geometry = BuildDiskGeometry(capacity, bytesPerSector);
                    capacity = Math.Min(((ulong)(geometry.Cylinders + 1) * DefaultHeadsPerCylinder * DefaultSectorsPerHead - 1) * bytesPerSector, MaxDiskSizeInBytes);
                }

                // The base version returns the size unchanged. The limit check below also covers
                // whatever a subclass returns here.
                capacity = AdjustSizeToWholeNumberOfMegabytes(capacity);
                if (capacity > MaxDiskSizeInBytes)
                {
                    // WrapException wraps this exception as well, so callers see an outer
                    // VhdException with this one as its inner exception.
                    throw new VhdException(SafeFormatter.Format(CultureInfo.CurrentCulture, VirtualizationLocalization.MaximumVhdSizeViolated, BytesFormatter.Format((long)capacity)));
                }

                _logger.Debug("Creating {0} vhd disk '{1}' of {2} bytes", preallocate ? "fixed" : "dynamic", diskPath, capacity);
                // The size hint is only passed for fixed disks. The base CreateDiskFileStream
                // ignores it; it is there for subclasses.
                var stream = CreateDiskFileStream(diskPath, false, preallocate ? capacity + VhdFooterSize : (ulong?)null);
                var disk = preallocate
                    ? Disk.InitializeFixed(stream, Ownership.Dispose, (long)capacity)
                    : Disk.InitializeDynamic(stream, Ownership.Dispose, (long)capacity);
                // The result is a new instance. This factory keeps no disk of its own, and the
                // disk owns the stream through Ownership.Dispose.
                return WithId(CreateDiskInstance(disk, new List<string> { diskPath }));
            });
        }

        /// <summary>
        /// Opens the base file and, when its "-snapshot" layer exists, the snapshot over it.
        /// </summary>
        internal VhdVirtualDisk Open(string diskPath)
        {
            return WrapException(() =>
            {
                // The file streams create what they don't find, so a missing disk is turned away first.
                if (!FileExists(diskPath))
                {
                    throw new FileNotFoundException(null, diskPath);
                }

                // The path list and the file list are built in step, each with the top layer at
                // index 0.
                var layers = new List<string> { diskPath };
                var files = new List<DiskImageFile> { new DiskImageFile(CreateDiskFileStream(diskPath, false), Ownership.Dispose) };
                var snapshotDiskPath = GetSnapshotDiskPath(diskPath);
                if (FileExists(snapshotDiskPath))
                {
                    _logger.Debug("Disk '{0}' has previously created snapshot '{1}'. Will use it", diskPath, snapshotDiskPath);
                    layers.Insert(0, snapshotDiskPath);
                    files.Insert(0, new DiskImageFile(CreateDiskFileStream(snapshotDiskPath, false), Ownership.Dispose));
                }

                // The disk reads through the layers from the first in the list to the last, so the
                // snapshot's sectors take precedence over the base.
                return WithId(CreateDiskInstance(new Disk(files, Ownership.Dispose), layers));
            });
        }

        public Tuple<ushort, ushort, ushort> TranslateSectorOffsetToChsTuple(ulong sectorOffset)
        {
            // The geometry is rebuilt from the disk's current capacity and the sector size on each
            // call.
            var chs = BuildDiskGeometry((ulong)_disk.Capacity, SectorSize).ToChsAddress((long)sectorOffset);
            return new Tuple<ushort, ushort, ushort>((ushort)chs.Cylinder, (ushort)chs.Head, (ushort)chs.Sector);
        }

        public void TakeSnapshot(Func<object, int, bool> progressCallback = null, object progressCallbackData = null)
        {
            WrapException(() =>
            {
                lock (_operationLock)
                {
                    // Only one snapshot layer is allowed at a time.
                    if (HasSnapshot)
                    {
                        throw new InvalidOperationException(VirtualizationLocalization.UnableToTakeNewSSWhenItsOutstand);
                    }

                    var snapshotDiskPath = GetSnapshotDiskPath(BaseFileName);
                    // A stale file left from an earlier snapshot is removed before the new one is
                    // written.
                    DeleteIfExists(snapshotDiskPath);
                    _logger.Debug("Creating snapshot disk at path '{0}'", snapshotDiskPath);
                    // The base content is flushed so that every write made so far is in the base
                    // file before the differencing file is created over it.
                    _disk.Content.Flush();
                    var baseFile = (DiskImageFile)_disk.Layers.Last();
                    var snapshotStream = CreateDiskFileStream(snapshotDiskPath, false);
                    DiskImageFile snapshotFile;
                    try
                    {
                        // The parent is recorded by its full path and by its bare file name, with
                        // the current UTC time.
                        snapshotFile = DiskImageFile.InitializeDifferencing(snapshotStream, Ownership.Dispose, baseFile, BaseFileName, GetFileName(BaseFileName), DateTime.UtcNow);
                    }
                    catch (ArgumentNullException)
                    {
                        // DiscUtils.Vhd 1.0.54 writes the whole file, then hands the pool a null
                        // array when the block table was small enough for the stack (parents of
                        // 512 MiB or less); the file is complete, so it is opened as written.
                        snapshotFile = new DiskImageFile(snapshotStream, Ownership.Dispose);
                    }

                    // The already open base file is reused rather than reopened. The old Disk is
                    // dropped without Dispose, because it owns that same base file and disposing
                    // it would close the file.
                    _disk = new Disk(new List<DiskImageFile> { snapshotFile, baseFile }, Ownership.Dispose);
                    // The path list gets the snapshot at index 0 so that it stays in step with the
                    // new layer order.
                    _layerPaths.Insert(0, snapshotDiskPath);
                }
            });
        }

        /// <summary>
        /// The base takes every layer and the metadata side file with it; the snapshot leaves the
        /// base open on its own.
        /// </summary>
        public void Delete(VirtualDiskTarget target)
        {
            WrapException(() =>
            {
                lock (_operationLock)
                {
                    if (target == VirtualDiskTarget.Base)
                    {
                        // The metadata path is taken before the path list is cleared, because
                        // BaseFileName reads that list.
                        var metadataPath = GetCustomMetadataPath(BaseFileName);
                        // The files are closed before they are deleted. Afterwards the empty path
                        // list stops Dispose from flushing this disk again.
                        _disk.Dispose();
                        _layerPaths.ForEach(DeleteFile);
                        _layerPaths.Clear();
                        DeleteIfExists(metadataPath);
                    }
                    else if (target == VirtualDiskTarget.Snapshot)
                    {
                        if (!HasSnapshot)
                        {
                            _logger.Warn("Virtual disk '{0}' does not have a snapshot. Cannot delete its snapshot.", BaseFileName);
                            return;
                        }

                        // The snapshot's data is not merged into the base: after the flush, the
                        // snapshot file is closed and deleted.
                        _disk.Content.Flush();
                        var files = _disk.Layers.Cast<DiskImageFile>().ToList();
                        // Every layer except the last, the base, is disposed. The base stays open
                        // and becomes the only layer of a new Disk.
                        files.Take(files.Count - 1).ToList().ForEach(file => file.Dispose());
                        _disk = new Disk(new List<DiskImageFile> { files.Last() }, Ownership.Dispose);
                        // Only the snapshot paths are deleted and removed, so the base path
                        // remains at index 0.
                        _layerPaths.Take(_layerPaths.Count - 1).ToList().ForEach(DeleteFile);
                        _layerPaths.RemoveRange(0, _layerPaths.Count - 1);
                    }
                    else
                    {
                        // Any value other than Base or Snapshot is refused.
                        throw new InvalidOperationException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.VirtualDiskTargetUnknownCouldntOperateDelete, target));
                    }
                }
            });
        }

        /// <summary>
        /// Metadata lives in one side file beside the base, whatever the target and location.
        /// </summary>
        public string ReadCustomMetadata(VirtualDiskTarget target, string key, VirtualDiskCustomMetadataLocation metadataLocation = VirtualDiskCustomMetadataLocation.File)
        {
            return WrapException(() =>
            {
                lock (_operationLock)
                {
                    string value;
                    // A key that is not present gives null, and a missing metadata file behaves
                    // the same as an empty one.
                    ReadCustomMetadata().CustomMetadata.TryGetValue(key, out value);
                    return value;
                }
            });
        }

        public void WriteCustomMetadata(VirtualDiskTarget target, string key, string value, VirtualDiskCustomMetadataLocation metadataLocation = VirtualDiskCustomMetadataLocation.File)
        {
            WrapException(() =>
            {
                lock (_operationLock)
                {
                    // The whole metadata file is read, changed and rewritten under the lock, so
                    // two writers cannot lose each other's keys.
                    var metadata = ReadCustomMetadata();
                    metadata.CustomMetadata[key] = value;
                    WriteCustomMetadataToStorage(GetCustomMetadataPath(BaseFileName), metadata);
                }
            });
        }

        public void Read(VirtualDiskTarget target, ulong sectorOffset, ulong sectorLength, ulong bytesPerSector, IBuffer<byte> buffer)
        {
            WrapException(() =>
            {
                lock (_operationLock)
                {
                    var content = GetContent(target, VirtualizationLocalization.CannotReadDataFromSSSinceVDiskHavntSS, VirtualizationLocalization.VirtualDiskTargetUnknownCouldntOperateRead);
                    var byteLength = SeekToRange(content, sectorOffset, sectorLength, bytesPerSector, buffer);
                    // ReadMaximum keeps reading until it has the full count or reaches the end of
                    // the stream, so a shorter result means the disk returned fewer bytes than it
                    // has.
                    var bytesRead = StreamUtilities.ReadMaximum(content, buffer.Block, (int)buffer.StartingOffset, byteLength);
                    if (bytesRead != byteLength)
                    {
                        throw new InvalidOperationException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.ByteLenIsntEqualActualNumbOfBytesReadFromDisk, byteLength, bytesRead));
                    }
                }
            });
        }

        public void Write(VirtualDiskTarget target, ulong sectorOffset, ulong sectorLength, ulong bytesPerSector, IBuffer<byte> buffer)
        {
            WrapException(() =>
            {
                lock (_operationLock)
                {
                    var content = GetContent(target, VirtualizationLocalization.VirtDiskDoesntHaveAnySSSoCannotWrite, VirtualizationLocalization.VirtualDiskTargetUnknownCouldntOperateWrite);
                    // The bytes are taken from the buffer's block starting at its StartingOffset,
                    // and the length comes from SeekToRange's checks.
                    content.Write(buffer.Block, (int)buffer.StartingOffset, SeekToRange(content, sectorOffset, sectorLength, bytesPerSector, buffer));
                }
            });
        }

        /// <summary>
        /// Batching has no effect: every Write is applied at once.
        /// </summary>
        public void BeginBatch(VirtualDiskTarget target)
        {
        }

        public void EndBatch()
        {
        }

        public void WriteStream(VirtualDiskTarget target, MemoryStream stream)
        {
            // Each command's byte offset and length are divided by its sector size. For example,
            // offset 4096 and length 1024 at 512 bytes give sector 8 with a length of 2 sectors.
            DiskDataAccumulator.ForEachWriteCommand(
                stream,
                command => Write(target, command.ByteOffset / command.SectorSize, command.ByteLength / command.SectorSize, command.SectorSize, command.Buffer),
                true);
        }

        public void Dispose()
        {
            lock (_operationLock)
            {
                // A disk whose files were removed by Delete of the base has no layers left, so it
                // is not flushed or disposed again. Repeated calls find _disk null.
                if (_disk != null && _layerPaths.Count > 0)
                {
                    _disk.Content.Flush();
                    _disk.Dispose();
                }

                _disk = null;
            }
        }

        protected virtual void DeleteIfExists(string diskPath)
        {
            if (File.Exists(diskPath))
            {
                File.Delete(diskPath);
            }
        }

        /// <summary>
        /// Writable streams use OpenOrCreate, which creates a missing file; that is why Open checks
        /// FileExists first. Other processes may still read the file.
        /// </summary>
        protected virtual Stream CreateDiskFileStream(string diskPath, bool readOnly, ulong? size = null)
        {
            return readOnly
                ? new FileStream(diskPath, FileMode.Open, FileAccess.Read, FileShare.Read)
                : new FileStream(diskPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
        }

        protected virtual bool FileExists(string filePath)
        {
            return File.Exists(filePath);
        }

        protected virtual void DeleteFile(string fileName)
        {
            File.Delete(fileName);
        }

        /// <summary>
        /// Subclasses override this so that Create and Open return their own type.
        /// </summary>
        protected virtual VhdVirtualDisk CreateDiskInstance(Disk internalDisk, IList<string> layers)
        {
            return new VhdVirtualDisk(internalDisk, layers);
        }

        protected virtual ulong AdjustSizeToWholeNumberOfMegabytes(ulong capacity)
        {
            return capacity;
        }

        /// <summary>
        /// "disk.vhd" gives "disk-snapshot.vhd" in the same folder.
        /// </summary>
        protected virtual string GetSnapshotDiskPath(string baseFileName)
        {
            // The snapshot always gets the .vhd extension, so "disk.img" gives
            // "disk-snapshot.vhd".
            return GetPathWithoutExtension(baseFileName) + "-snapshot" + VhdExtension;
        }

        /// <summary>
        /// "disk.vhd" gives "disk-custommetadata.xml" in the same folder, shared by all layers.
        /// </summary>
        protected virtual string GetCustomMetadataPath(string baseFileName)
        {
            return GetPathWithoutExtension(baseFileName) + CustomMetadataSuffix;
        }

        protected virtual void WriteCustomMetadataToStorage(string path, VhdCustomMetadata metadata)
        {
            using (var stream = CreateDiskFileStream(path, false))
            {
                // The file is truncated first, because OpenOrCreate keeps an older, longer
                // document's trailing bytes otherwise.
                stream.SetLength(0);
                new DataContractSerializer(typeof(VhdCustomMetadata)).WriteObject(stream, metadata);
            }
        }

        protected virtual string GetDirectoryName(string baseFileName)
        {
            return Path.GetDirectoryName(baseFileName);
        }

        private static Geometry BuildDiskGeometry(ulong capacity, ulong bytesPerSector)
        {
            return new Geometry((long)capacity, DefaultHeadsPerCylinder, DefaultSectorsPerHead, (int)bytesPerSector);
        }

        private static void WrapException(Action action)
        {
            WrapException(() =>
            {
                action();
                return true;
            });
        }

        /// <summary>
        /// Every exception is logged at debug level and rethrown as a VhdException with the
        /// original as its inner exception, including exceptions that are already VhdException.
        /// </summary>
        private static T WrapException<T>(Func<T> func)
        {
            try
            {
                return func();
            }
            catch (Exception ex)
            {
                _logger.DebugException(ex, "Operation with managed VHD failed.");
                throw new VhdException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.OperWithVhdVirtualDiskFailed, "VHD"), ex);
            }
        }

        private VhdVirtualDisk WithId(VhdVirtualDisk disk)
        {
            // A non-default factory id overrides the unique id that the new instance took from its
            // base file's footer.
            if (Id != default(Guid))
            {
                disk.Id = Id;
            }

            return disk;
        }

        private string GetFileName(string path)
        {
            // When there is no separator, LastIndexOf returns -1 and the whole string is returned.
            // For example, "C:\vm\disk.vhd" gives "disk.vhd".
            return path.Substring(path.LastIndexOf(PathSeparator) + 1);
        }

        private string GetPathWithoutExtension(string path)
        {
            var fileName = GetFileName(path);
            var extension = fileName.LastIndexOf('.');
            // Only a dot after the first character counts as an extension, so ".vhd" stays whole.
            var name = extension > 0 ? fileName.Substring(0, extension) : fileName;
            // A bare file name comes back without a folder. Otherwise, "C:\vm\disk.vhd" gives
            // "C:\vm" + "\" + "disk".
            return fileName.Length == path.Length ? name : GetDirectoryName(path) + PathSeparator + name;
        }

        private VhdCustomMetadata ReadCustomMetadata()
        {
            var metadataPath = GetCustomMetadataPath(BaseFileName);
            if (!FileExists(metadataPath))
            {
                return new VhdCustomMetadata();
            }

            // The metadata file is opened read-only, and a missing file yields empty metadata
            // rather than an error.
            using (var stream = CreateDiskFileStream(metadataPath, true))
            {
                return (VhdCustomMetadata)new DataContractSerializer(typeof(VhdCustomMetadata)).ReadObject(stream);
            }
        }

        /// <summary>
        /// I/O goes to the layer on top: the base until a snapshot is taken, the snapshot after.
        /// </summary>
        private SparseStream GetContent(VirtualDiskTarget target, string noSnapshotMessage, string unknownTargetMessage)
        {
            // Both allowed targets return the same top-layer stream. The Base target is only
            // accepted while there is no snapshot, so that writes meant for the base cannot land
            // in the snapshot.
            if (target == VirtualDiskTarget.Snapshot && !HasSnapshot)
            {
                throw new InvalidOperationException(noSnapshotMessage);
            }

            if (target != VirtualDiskTarget.Base && target != VirtualDiskTarget.Snapshot)
            {
                throw new InvalidOperationException(SafeFormatter.Format(VirtualizationLocalization.Culture, unknownTargetMessage, target));
            }

            if (target == VirtualDiskTarget.Base && HasSnapshot)
            {
                throw new InvalidOperationException("This scenario is not supported. You should open required base disk or snapshot directly.");
            }

            return _disk.Content;
        }

        private int SeekToRange(Stream content, ulong sectorOffset, ulong sectorLength, ulong bytesPerSector, IBuffer<byte> buffer)
        {
            // The bytes-per-sector value comes from the caller, not from SectorSize. For example,
            // sector 8 and length 4 at 512 bytes give offset 4096 and length 2048.
            var byteOffset = (long)(sectorOffset * bytesPerSector);
            var byteLength = (long)(sectorLength * bytesPerSector);
            // The range must end within the content, and it must fit in the buffer, before the
            // stream is positioned.
            if (byteOffset + byteLength > content.Length)
            {
                throw new InvalidOperationException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.SumByteOffsetAndByteLenGreaterStreamLen, byteOffset, byteLength, content.Length));
            }

            if (byteLength > (long)buffer.Length)
            {
                throw new InvalidOperationException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.ByteLenIsGreaterBufferLen, byteLength, buffer.Length));
            }

            content.Seek(byteOffset, SeekOrigin.Begin);
            return (int)byteLength;
        }
    }
}
