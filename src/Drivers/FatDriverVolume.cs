/*
 * Tracks changes on a FAT, FAT32 or exFAT volume by comparing file timestamps. It keeps two XML
 * files in the volume root: metadata holding the id, epoch numbers and enabled flag, and a
 * snapshot of every file's path, path hash, creation time and modification time. Enable,
 * DeleteLogsAndMarkClean and ChangeDriverMetadata update the metadata, and DeleteLogsAndMarkClean
 * also records the snapshot. GetChangedBlocks starts from the volume's allocated clusters, clears
 * the clusters of files whose timestamps still match the snapshot, and reports the rest. With no
 * snapshot it reports every allocated block. Cluster bitmaps are shifted by the data area offset
 * read from the boot sector and rescaled to 8 KB blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;
using Replay.Common.Contracts.Drivers;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Implementation.Storage;
using Replay.Common.Implementation.Win32Api.NativeFileStream;
using Replay.Common.Implementation.Win32Api.NativeTypes;
using Replay.Logging;

namespace Replay.Common.Implementation.Drivers
{
    public sealed class FatDriverVolume : IFatDriverVolume
    {
        /// <summary>
        /// Both file names are joined to the volume's GUID path, so the files sit in the root of
        /// the volume they describe and appear in its own snapshot.
        /// </summary>
        private const string MetadataFileName = "FatVolumeMetadata.xml";
        private const string FileSystemStateSnapshotFileName = "FatVolumeFileSystemStateSnapshot.xml";
        /// <summary>
        /// This Win32 error, raised while opening the metadata file, makes ReadMetadata return
        /// default metadata without writing anything to the volume.
        /// </summary>
        private const int UnrecognizedVolumeErrorCode = 1005;
        /// <summary>
        /// This share mode is used when a file is created or replaced. Opens for reading pass 0
        /// instead.
        /// </summary>
        private const uint FileShareMode = 6;

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Both locks are static, so every instance in the process shares them, even instances for
        /// different volumes.
        /// </summary>
        private static readonly object _metadataAccessLock = new object();
        private static readonly object _fileSystemStateSnapshotAccessLock = new object();

        private readonly VolumeName _volumeName;
        private readonly IStorageService _storageService;
        private readonly IWin32 _win32;
        /// <summary>
        /// Holds the handle opened for the latest bitmap read. The using blocks that assign it
        /// dispose it when they end, and Dispose releases it again and clears the field.
        /// </summary>
        private IFileHandle _volumeHandle;

        public FatDriverVolume(VolumeName volumeName, IStorageService storageService, IWin32 win32)
        {
            _volumeName = volumeName;
            _storageService = storageService;
            _win32 = win32;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is not fatal")]
        public bool IsEnabled
        {
            // Exceptions from ReadMetadata, including those from its fallback write of fresh
            // metadata, are logged at trace level and reported as not enabled.
            get
            {
                try
                {
                    var metadata = ReadMetadata();
                    return metadata.Enabled;
                }
                catch (Exception e)
                {
                    _logger.TraceException(e, "Failed to read drive metadata from volume '{0}'. Possibly volume is corrupted or has not been formatted", _volumeName);
                    return false;
                }
            }
        }

        /// <summary>
        /// Uses the same rule as IsClean in GetDriverVolumeMetadata: the volume must be enabled and
        /// the snapshot file must exist.
        /// </summary>
        public bool IsClean => IsEnabled && File.Exists(FileSystemStateSnapshotFilePath);

        public bool HasId => true;

        /// <summary>
        /// Each of these properties reads the metadata file again. An unreadable file is replaced
        /// by fresh metadata with a new Id, so two reads can return different ids.
        /// </summary>
        public Guid Id => ReadMetadata().Id;

        public uint EpochNumber => ReadMetadata().EpochNumber;

        public uint PreviousEpochNumber => ReadMetadata().PreviousEpochNumber;

        public uint RestoredEpochNumber => ReadMetadata().RestoredEpochNumber;

        private string MetadataFilePath => Path.Combine(_volumeName.GuidName, MetadataFileName);

        private string FileSystemStateSnapshotFilePath => Path.Combine(_volumeName.GuidName, FileSystemStateSnapshotFileName);

        public void Dispose()
        {
            if (_volumeHandle != null)
            {
                _volumeHandle.Dispose();
                _volumeHandle = null;
            }
        }

        /// <summary>
        /// Raises the epoch by one, for example from 4 to 5, and keeps the Id. The snapshot is left
        /// alone, so the clean state does not change.
        /// </summary>
        public void Enable()
        {
            var metadata = this.ReadMetadata();
            metadata.Enabled = true;
            metadata.EpochNumber++;
            this.WriteMetadata(metadata);
        }

        /// <summary>
        /// Sets the epoch directly instead of incrementing it. The Id is replaced only when
        /// generateNewGuid is set.
        /// </summary>
        public void Enable(uint newEpochNumber, bool generateNewGuid)
        {
            var metadata = this.ReadMetadata();
            metadata.Enabled = true;
            metadata.EpochNumber = newEpochNumber;
            if (generateNewGuid)
            {
                metadata.Id = Guid.NewGuid();
            }

            this.WriteMetadata(metadata);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is not fatal")]
        public void Disable()
        {
            if (File.Exists(this.FileSystemStateSnapshotFilePath))
            {
                try
                {
                    _win32.DeleteFile(this.FileSystemStateSnapshotFilePath);
                }
                catch (Exception e)
                {
                    _logger.WarnException(e, "Failed to delete file system state snapshot file");
                }
            }

            var metadata = this.ReadMetadata();
            metadata.Enabled = false;
            this.WriteMetadata(metadata);
        }

        /// <summary>
        /// Metadata is written before the snapshot. If building the snapshot throws, the volume is
        /// left enabled with a new epoch but no snapshot, so it counts as not clean. The snapshot
        /// stores the current timestamps, and later change queries are measured against them.
        /// </summary>
        public void DeleteLogsAndMarkClean()
        {
            var metadata = this.ReadMetadata();
            metadata.Enabled = true;
            metadata.EpochNumber++;
            this.WriteMetadata(metadata);

            var snapshot = this.BuildFileSystemStateSnapshot();
            this.WriteFileSystemStateSnapshot(snapshot);
        }

        public IBitmap GetChangedBlocks(CancellationToken cancellationToken)
        {
            // A missing or unparsable snapshot comes back as null, and then every allocated block
            // is reported as changed.
            var snapshot = this.ReadFileSystemStateSnapshot();
            if (snapshot == null)
            {
                return GetAllocatedBlocks();
            }

            using (var metadata = this._storageService.GetMetadata(false, false, false, false))
            {
                var volumeMetadata = metadata.Volumes.SingleOrDefault(v => v.Name == this._volumeName);
                IBitmap result;
                // The volume handle is open only while the bitmap is read, and it is closed before
                // files are opened to read their extents.
                using (this._volumeHandle = this.OpenAndLockVolume())
                {
                    result = this._win32.GetVolumeBitmap(this._volumeHandle);
                }

                // The current snapshot is taken after the bitmap. Each current file is looked up
                // by a linear scan of the stored list, so 1,000 files can take up to 1,000,000
                // comparisons.
                var currentSnapshot = this.BuildFileSystemStateSnapshot();
                // Files are matched by the hash of their full path and by the path itself, so two
                // paths with equal hashes are told apart. The hash comes from string.GetHashCode, so a
                // snapshot compared across processes or runtimes may match nothing. In that case
                // no clusters are removed and every allocated block is reported.
                foreach (var fileState in currentSnapshot.FileStates)
                {
                    var existingFileState = snapshot.FileStates.FirstOrDefault(x => x.FileNameHash == fileState.FileNameHash && string.Equals(x.FilePath, fileState.FilePath, StringComparison.Ordinal));
                    // A file counts as unchanged only when both its creation and its modification
                    // timestamps are equal. New files, changed files, directories and other
                    // allocated clusters stay set.
                    if (existingFileState != null &&
                        existingFileState.LastModificationTimestamp == fileState.LastModificationTimestamp &&
                        existingFileState.CreationTimestamp == fileState.CreationTimestamp)
                    {
                        this.RemoveFileClustersFromBitmap(fileState.FilePath, result);
                    }
                }

                // A null volumeMetadata, when storage metadata has no volume with this name, is
                // passed on to the offset and size reads here. GetAllocatedBlocks checks for that
                // case and throws instead.
                return GetTargetBitmap(result, this.GetBaseRootDirectoryOffset(volumeMetadata), volumeMetadata.AllocationUnitSize);
            }
        }

        public IBitmap GetAllocatedBlocks()
        {
            // Throws InvalidOperationException when storage metadata has no volume with this name.
            using (var metadata = this._storageService.GetMetadata(false, false, false, false))
            {
                var volumeMetadata = metadata.Volumes.SingleOrDefault(v => v.Name == this._volumeName);
                if (volumeMetadata != null)
                {
                    IBitmap result;
                    using (this._volumeHandle = this.OpenAndLockVolume())
                    {
                        var resultBitmap = this._win32.GetVolumeBitmap(this._volumeHandle);
                        result = GetTargetBitmap(resultBitmap, this.GetBaseRootDirectoryOffset(volumeMetadata), volumeMetadata.AllocationUnitSize);
                    }

                    return result;
                }
            }

            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Failed to get metadata for volume '{0}'", this._volumeName));
        }

        /// <summary>
        /// Each non-null value replaces its field, and null leaves the field as it is. A call with
        /// all three null rewrites the file without changing it.
        /// </summary>
        public void ChangeDriverMetadata(uint? newEpochNumber, uint? previousEpochNumber, uint? restoredEpochNumber, string logFilePath)
        {
            var metadata = this.ReadMetadata();
            if (newEpochNumber.HasValue)
            {
                metadata.EpochNumber = newEpochNumber.Value;
            }

            if (previousEpochNumber.HasValue)
            {
                metadata.PreviousEpochNumber = previousEpochNumber.Value;
            }

            if (restoredEpochNumber.HasValue)
            {
                metadata.RestoredEpochNumber = restoredEpochNumber.Value;
            }

            this.WriteMetadata(metadata);
        }
        
        /// <summary>
        /// Change tracking here uses timestamps, so there are no change log files and both
        /// enumerations return empty collections.
        /// </summary>
        public IEnumerable<string> EnumerateChangeLogFiles()
        {
            return new string[0];
        }

        public IDictionary<string, ulong> EnumerateChangeLogFilesSizes()
        {
            return new Dictionary<string, ulong>();
        }

        public DriverVolumeMetadata GetDriverVolumeMetadata()
        {
            // The metadata is read once, so the returned fields agree with each other. Separate
            // property reads could each regenerate the file and disagree.
            var metadata = this.ReadMetadata();
            return new DriverVolumeMetadata
            {
                Id = metadata.Id,
                EpochNumber = metadata.EpochNumber,
                PreviousEpochNumber = metadata.PreviousEpochNumber,
                RestoredEpochNumber = metadata.RestoredEpochNumber,
                IsEnabled = metadata.Enabled,
                IsClean = metadata.Enabled && File.Exists(this.FileSystemStateSnapshotFilePath)
            };
        }

        public void GenerateNewDriverVolumeId()
        {
            // Replaces the whole metadata with a new Id and epoch 1. The enabled flag and the
            // previous and restored epochs are not carried over, while any snapshot file stays on
            // disk.
            var metadata = InitializeEmptyMetadata();
            this.WriteMetadata(metadata);
        }

        public void SetDirty()
        {
            // Removing the snapshot makes IsClean false and makes GetChangedBlocks report every
            // allocated block. Unlike Disable, a failed delete throws to the caller.
            if (File.Exists(this.FileSystemStateSnapshotFilePath))
            {
                this._win32.DeleteFile(this.FileSystemStateSnapshotFilePath);
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It will be disposed in the FileHandle.Dispose() method")]
        private IFileHandle OpenAndLockVolume()
        {
            return this._win32.OpenVolume(this._volumeName);
        }

        [SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes", Justification = "This is kind of goto operator")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is not fatal")]
        private FatDriverVolumeMetadata ReadMetadata()
        {
            lock (_metadataAccessLock)
            {
                FatDriverVolumeMetadata result;
                try
                {
                    using (var fileStream = new NativeFileStream(this._win32.CreateOrOpenFileForReadWrite(this.MetadataFilePath, 0, CreationDisposition.OpenExisting)))
                    {
                        var serializer = new DataContractSerializer(typeof(FatDriverVolumeMetadata));
                        fileStream.Seek(0, SeekOrigin.Begin);
                        result = (FatDriverVolumeMetadata)serializer.ReadObject(fileStream);

                        if (result.Id == Guid.Empty || result.EpochNumber == 0)
                        {
                            // An empty Id or epoch 0 is treated like a parse failure, and the
                            // catch below replaces the file with fresh metadata.
                            throw new Exception();
                        }
                    }
                }
                catch (Exception e)
                {
                    // The unrecognized-volume check comes before any write, so a volume without a
                    // file system is never written to. The default object is not stored, so every
                    // call repeats this path.
                    if (e is Win32ApiFailedException && ((Win32ApiFailedException)e).ErrorCode == UnrecognizedVolumeErrorCode)
                    {
                        // We are probably trying to backup a volume which does not contain a file systems. Return default metadata.
                        _logger.Debug("Volume '{0}' does not contain a recognized file system. Will generate empty metadata", this._volumeName);
                        return new FatDriverVolumeMetadata();
                    }

                    // CreateAlways truncates the unreadable file, which loses its old Id and
                    // epochs.
                    using (var fileStream = new NativeFileStream(this._win32.CreateOrOpenFileForReadWrite(this.MetadataFilePath, FileShareMode, CreationDisposition.CreateAlways)))
                    {
                        _logger.WarnException(e, "Failed to get driver metadata for volume '{0}'. Will generate default metadata", this._volumeName);
                        var serializer = new DataContractSerializer(typeof(FatDriverVolumeMetadata));
                        result = InitializeEmptyMetadata();
                        fileStream.Seek(0, SeekOrigin.Begin);
                        serializer.WriteObject(fileStream, result);
                        fileStream.Flush();
                    }
                }

                return result;
            }
        }

        private void WriteMetadata(FatDriverVolumeMetadata metadata)
        {
            lock (_metadataAccessLock)
            {
                // CreateAlways replaces the whole file, so the written object must already carry
                // every field. Callers read the metadata, change some fields and write it all
                // back.
                using (var fileStream = new NativeFileStream(this._win32.CreateOrOpenFileForReadWrite(this.MetadataFilePath, FileShareMode, CreationDisposition.CreateAlways)))
                {
                    var serializer = new DataContractSerializer(typeof(FatDriverVolumeMetadata));
                    fileStream.Seek(0, SeekOrigin.Begin);
                    serializer.WriteObject(fileStream, metadata);
                    fileStream.Flush();
                }
            }
        }

        private static FatDriverVolumeMetadata InitializeEmptyMetadata()
        {
            // The epoch starts at 1 because ReadMetadata treats epoch 0 as invalid metadata.
            var metadata = new FatDriverVolumeMetadata
                {
                    EpochNumber = 1,
                    Id = Guid.NewGuid(),
                };

            return metadata;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is not fatal")]
        private FatFileSystemStateSnapshot ReadFileSystemStateSnapshot()
        {
            lock (_fileSystemStateSnapshotAccessLock)
            {
                // Stays null on a parse failure or when the snapshot file is missing.
                FatFileSystemStateSnapshot result = null;
                if (!File.Exists(this.FileSystemStateSnapshotFilePath))
                {
                    return result;
                }
                // A failure to open the file happens outside the try below and propagates to the
                // caller. Only a deserialization failure is logged and returns null.
                using (var fileStream = new NativeFileStream(this._win32.CreateOrOpenFileForReadWrite(this.FileSystemStateSnapshotFilePath, 0, CreationDisposition.OpenExisting)))
                {
                    var serializer = new DataContractSerializer(typeof(FatFileSystemStateSnapshot));
                    try
                    {
                        fileStream.Seek(0, SeekOrigin.Begin);
                        result = (FatFileSystemStateSnapshot)serializer.ReadObject(fileStream);
                    }
                    catch (Exception e)
                    {
                        _logger.WarnException(e, "Failed to get file system state snapshot for volume '{0}'", this._volumeName);
                    }
                }

                return result;
            }
        }

        private void WriteFileSystemStateSnapshot(FatFileSystemStateSnapshot snapshot)
        {
            lock (_fileSystemStateSnapshotAccessLock)
            {
                // CreateAlways replaces the previous snapshot completely, so no earlier file
                // entries survive.
                using (var fileStream = new NativeFileStream(this._win32.CreateOrOpenFileForReadWrite(this.FileSystemStateSnapshotFilePath, FileShareMode, CreationDisposition.CreateAlways)))
                {
                    var serializer = new DataContractSerializer(typeof(FatFileSystemStateSnapshot));
                    fileStream.Seek(0, SeekOrigin.Begin);
                    serializer.WriteObject(fileStream, snapshot);
                    fileStream.Flush();
                }
            }
        }

        private FatFileSystemStateSnapshot BuildFileSystemStateSnapshot()
        {
            var result = new FatFileSystemStateSnapshot();
            // Walks the volume from its root, taking in every file, the two XML files kept here
            // among them.
            this.BuildDirectoryStateSnapshot(this._volumeName.GuidName, result);
            return result;
        }

        private void BuildDirectoryStateSnapshot(string directoryPath, FatFileSystemStateSnapshot snapshot)
        {
            // Trailing separators are removed only for the FindFiles call. Child paths are
            // combined from the untrimmed directoryPath, which Path.Combine joins without doubling
            // the separator.
            var trimmedDirectoryPath = directoryPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            this._win32.FindFiles(
                trimmedDirectoryPath,
                findData =>
                    {
                        // Skipping "." and ".." keeps the recursion from walking back into the
                        // same directory or its parent.
                        if (findData.FileName == "." || findData.FileName == "..")
                        {
                            return;
                        }

                        var fullFileName = Path.Combine(directoryPath, findData.FileName); 
                        if ((findData.FileAttributes & FileAttributeFlags.Directory) == FileAttributeFlags.Directory)
                        {
                            // Recursion depth follows the depth of the directory tree.
                            this.BuildDirectoryStateSnapshot(fullFileName, snapshot);
                        }
                        else
                        {
                            // The high and low 32-bit halves of each FILETIME form one 64-bit
                            // count. For example, high 1 and low 5 give 4294967301.
                            // DateTime.FromFileTime converts that count to local time, so both
                            // snapshots being compared are converted the same way.
                            long creationTicks = ((long)findData.CreationTime.dwHighDateTime << 32) + findData.CreationTime.dwLowDateTime;
                            long modificationTicks = ((long)findData.LastWriteTime.dwHighDateTime << 32) + findData.LastWriteTime.dwLowDateTime;
                            snapshot.FileStates.Add(new FileState {
                                    FilePath = fullFileName,
                                    LastModificationTimestamp = DateTime.FromFileTime(modificationTicks),
                                    CreationTimestamp = DateTime.FromFileTime(creationTicks),
                                    FileNameHash = fullFileName.GetHashCode(),
                                });
                        }
                    });
        }

        /// <summary>
        /// Clearing a file's cluster extents marks them unchanged. When Win32 fails, the clusters
        /// stay set and are reported as changed. A file named BCD, with any extension, is logged at
        /// debug level and any other file as an error. Exceptions of other types propagate.
        /// </summary>
        private void RemoveFileClustersFromBitmap(string filePath, IBitmap result)
        {
            try
            {
                using (var fileReader = this._win32.OpenFileForRead(filePath, false))
                {
                    var fileClusterExtents = fileReader.GetExtents();
                    foreach (var clusterExtent in fileClusterExtents)
                    {
                        result.SetRange(clusterExtent.ClusterOffset, clusterExtent.ClusterLength, false);
                    }
                }
            }
            catch (Win32ApiFailedException e)
            {
                if (Path.GetFileNameWithoutExtension(filePath) == "BCD")
                {
                    _logger.DebugException(e, "Failed to get allocated clusters for file '{0}'. This is normal and will be handled separately.", filePath);
                }
                else
                {
                    _logger.ErrorException(e, "Failed to get allocated clusters for file '{0}'", filePath);
                }
            }
        }

        /// <summary>
        /// Moves each set extent up by bitCount. An extent that would cross the end is dropped
        /// whole, not cut short. With Count 100 and a shift of 10, an extent at 85 with length 5
        /// ends at exactly 100 and is kept, while one at 90 with length 5 would reach 105 and is
        /// dropped.
        /// </summary>
        private static IBitmap GetShiftedBitmap(IBitmap bitmap, ulong bitCount)
        {
            var result = new SparseBitmap(bitmap.Count);
            foreach (var extent in bitmap.EnumerateExtents())
            {
                if ((extent.Index + bitCount + extent.Length) <= bitmap.Count)
                {
                    result.SetRange(extent.Index + bitCount, extent.Length, true);
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the first allocation unit of the volume, which holds the boot sector, and returns
        /// the offset of the data area counted in clusters. File systems other than FAT, FAT32 and
        /// exFAT get 0.
        /// </summary>
        private ulong GetBaseRootDirectoryOffset(IVolumeMetadata volumeMetadata)
        {
            using (var fileReader = this._win32.OpenFileForRead(this._volumeName.GuidName, false))
            {
                var buffer = new byte[volumeMetadata.AllocationUnitSize];
                using (var adHocBuffer = new AdHocBuffer<byte>(buffer))
                {
                    fileReader.StartRead(adHocBuffer, 0, 0, (ulong)adHocBuffer.Length, null).Wait();
                }

                var basicBuffer = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                ulong result = 0;
                try
                {
                    // Get the Fat32 metadata from the boot sector
                    IntPtr valuePtr = new IntPtr(basicBuffer.AddrOfPinnedObject().ToInt64() + 36);
                    var fat32Metadata = (Fat32Metadata)Marshal.PtrToStructure(valuePtr, typeof(Fat32Metadata));

                    // Get the boot record from the first sector
                    valuePtr = new IntPtr(basicBuffer.AddrOfPinnedObject().ToInt64());
                    var packedBootSector = (PackedBootSector)Marshal.PtrToStructure(valuePtr, typeof(PackedBootSector));

                    if (volumeMetadata.FileSystem == FileSystemType.Fat || volumeMetadata.FileSystem == FileSystemType.Fat32)
                    {
                        // For example, 32 reserved sectors, 1000 sectors per FAT, 2 FATs and 8
                        // sectors per cluster give (32 + 2000) / 8 = 254 clusters. Integer
                        // division rounds down.
                        result = (packedBootSector.ReservedSectors + (ulong)fat32Metadata.Fat32Size * packedBootSector.Fats) / packedBootSector.SectorsPerCluster;
                    }
                    else if (volumeMetadata.FileSystem == FileSystemType.ExFat)
                    {
                        // exFAT keeps no FAT boot parameters: the cluster heap offset in sectors
                        // (offset 0x58) is converted to clusters by the sectors-per-cluster shift
                        // (offset 0x6D).
                        result = BitConverter.ToUInt32(buffer, 0x58) >> buffer[0x6D];
                    }
                }
                finally
                {
                    // The pinned handle is freed in finally so the buffer is unpinned even when
                    // marshalling throws.
                    basicBuffer.Free();
                }

                return result;
            }
        }

        private static IBitmap GetTargetBitmap(IBitmap changedClusters, ulong baseRootDirectoryOffset, ulong allocationUnitSize)
        {
            // Modifies the bitmap passed in. The last offset bits are cleared because the shift
            // would carry them past the end. Bit i of the volume bitmap is then moved to i plus
            // the offset, and the reserved area and FATs before it are always marked changed. With
            // Count 1000 and offset 254, bits 746 to 999 are cleared, bits 0 to 745 move to 254 to
            // 999, and bits 0 to 253 are set.
            changedClusters.SetRange(changedClusters.Count - baseRootDirectoryOffset, baseRootDirectoryOffset, false);
            var result = GetShiftedBitmap(changedClusters, baseRootDirectoryOffset);
            result.SetRange(0, baseRootDirectoryOffset, true);

            return result.TranslateUnits(allocationUnitSize, 8192); // Storage package expects 8KB blocks
        }
    }
}
