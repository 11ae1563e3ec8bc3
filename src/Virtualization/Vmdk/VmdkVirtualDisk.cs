/*
 * Wraps one or two disk library handles behind IVmdkVirtualDisk. The constructor opens the base
 * disk first and then any snapshot. Every read, write and metadata call goes through GetHandle,
 * which turns a VirtualDiskTarget into one of the two handles. A single flag, set by MountBase and
 * MountSnapshot and read by Handle, decides which layer is mounted. Derived classes supply
 * TakeSnapshot and Delete and build on OpenSnapshot, CloseSnapshot and
 * InitializeSnapshotUuidMetadata; Dispose closes the snapshot before the base.
 */
namespace Replay.Common.Implementation.Virtualization.Vmdk
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;

    using Replay.Common.Containers.Contracts.Buffers;
    using Replay.Common.Contracts.Virtualization;
    using Replay.Common.VddkApi.Contracts;
    using Replay.Common.VddkApi.Contracts.NativeTypes;

    /// <summary>
    /// A VMDK opened through the disk library: the base disk and, where there is one, its snapshot
    /// (child) disk. Reads, writes and metadata go to the mounted layer, which is the snapshot
    /// unless MountBase was called; the targets Base and Snapshot name a layer. Custom metadata is
    /// kept in the layer's own metadata (the descriptor's disk database) wherever it is asked to go,
    /// and the layer's UUIDs under uuid.image, uuid.modification, uuid.parent and
    /// uuid.parentmodification.
    /// </summary>
    public abstract class VmdkVirtualDisk : IVmdkVirtualDisk
    {
        private const string ImageUuidKey = "uuid.image";
        private const string ModificationUuidKey = "uuid.modification";
        private const string ParentUuidKey = "uuid.parent";
        private const string ParentModificationUuidKey = "uuid.parentmodification";

        private IVddkDiskHandle _baseHandle;
        private IVddkDiskHandle _snapshotHandle;
        /// <summary>
        /// False means the snapshot is mounted when one is open; with no snapshot, Handle returns
        /// the base whatever this holds.
        /// </summary>
        private bool _baseMounted;

        /// <summary>
        /// Opens the base disk and, when snapshotPath is given, the snapshot disk. Without an id the
        /// id is made from the base path, so the same disk opened again gets the same id.
        /// </summary>
        protected VmdkVirtualDisk(string basePath, string snapshotPath, IVddkConnection connection, IVddkApi vddkApi, OpenFlags openFlags, Guid id = default(Guid))
        {
            BaseFileName = basePath;
            Connection = connection;
            VddkApi = vddkApi;
            OpenFlags = openFlags;
            // IdFromPath uppercases the path, so paths that differ only in letter case get the
            // same id.
            Id = id == default(Guid) ? IdFromPath(basePath) : id;

            _baseHandle = vddkApi.Open(connection, basePath, openFlags);
            if (!string.IsNullOrEmpty(snapshotPath))
            {
                // If the snapshot fails to open, the constructor throws, no object exists to
                // dispose, and the base handle would stay open; so it is closed here before
                // rethrowing.
                try
                {
                    OpenSnapshot(snapshotPath);
                }
                catch
                {
                    _baseHandle.Dispose();
                    throw;
                }
            }
        }

        public Guid Id { get; set; }

        /// <summary>Gets the handle of the mounted layer.</summary>
        public IVddkDiskHandle Handle
        {
            // For example, after OpenSnapshot and then MountBase, this returns the base handle;
            // after MountSnapshot it returns the snapshot handle again.
            get { return HasSnapshot && !_baseMounted ? _snapshotHandle : _baseHandle; }
        }

        public ulong SectorSize
        {
            get { return VmdkVirtualDiskFactory.VmdkSectorSize; }
        }

        public ulong TotalSectorCapacity
        {
            // Always read from the base handle, whichever layer is mounted.
            get { return VddkApi.GetDiskInfo(_baseHandle).Capacity; }
        }

        public bool HasSnapshot
        {
            get { return _snapshotHandle != null; }
        }

        public string BaseFileName { get; private set; }

        public string SnapshotFileName { get; private set; }

        public Guid ImageUuid
        {
            // ReadUuid gives Guid.Empty when the key is missing or is not a GUID; the setters
            // write to whichever layer is mounted at the time.
            get { return ReadUuid(Handle, ImageUuidKey); }
            set { VddkApi.WriteMetadata(Handle, ImageUuidKey, value.ToString()); }
        }

        public Guid ModificationUuid
        {
            get { return ReadUuid(Handle, ModificationUuidKey); }
            set { VddkApi.WriteMetadata(Handle, ModificationUuidKey, value.ToString()); }
        }

        public Guid ParentUuid
        {
            get { return ReadUuid(Handle, ParentUuidKey); }
            set { VddkApi.WriteMetadata(Handle, ParentUuidKey, value.ToString()); }
        }

        public Guid ParentModificationUuid
        {
            get { return ReadUuid(Handle, ParentModificationUuidKey); }
            set { VddkApi.WriteMetadata(Handle, ParentModificationUuidKey, value.ToString()); }
        }

        protected IVddkConnection Connection { get; private set; }

        protected IVddkApi VddkApi { get; private set; }

        protected OpenFlags OpenFlags { get; private set; }

        protected IVddkDiskHandle BaseHandle
        {
            get { return _baseHandle; }
        }

        public abstract void TakeSnapshot(Func<object, int, bool> progressCallback, object progressCallbackData);

        public abstract void Delete(VirtualDiskTarget target);

        public void MountBase()
        {
            // No check is needed: with no snapshot, Handle already returns the base.
            _baseMounted = true;
        }

        public void MountSnapshot()
        {
            // A snapshot can only be mounted if one is open; otherwise this throws and the flag
            // keeps its value.
            if (!HasSnapshot)
            {
                throw new InvalidOperationException(VirtualizationLocalization.NoSnapshotFileExists);
            }

            _baseMounted = false;
        }

        public string GetTransportMode()
        {
            return VddkApi.GetTransportMode(Handle);
        }

        /// <summary>
        /// The library writes through at once, so a batch changes nothing.
        /// </summary>
        public void BeginBatch(VirtualDiskTarget target)
        {
        }

        public void EndBatch()
        {
        }

        public void Read(VirtualDiskTarget target, ulong sectorOffset, ulong sectorLength, ulong bytesPerSector, IBuffer<byte> buffer)
        {
            // Converts the caller's sectors to bytes and then to library sectors of SectorSize.
            // Integer division drops any remainder, so the byte offset and length must be
            // multiples of SectorSize.
            var handle = GetHandle(target, VirtualizationLocalization.CannotReadDataFromSSSinceVDiskHavntSS);
            var data = new byte[sectorLength * bytesPerSector];
            VddkApi.Read(handle, sectorOffset * bytesPerSector / SectorSize, (ulong)data.Length / SectorSize, data);
            // Data is read into a temporary array first; the buffer needs room for sectorLength *
            // bytesPerSector bytes from StartingOffset.
            Array.Copy(data, 0, buffer.Block, buffer.StartingOffset, data.Length);
        }

        public void Write(VirtualDiskTarget target, ulong sectorOffset, ulong sectorLength, ulong bytesPerSector, IBuffer<byte> buffer)
        {
            WriteBytes(target, sectorOffset * bytesPerSector, sectorLength * bytesPerSector, buffer);
        }

        public void WriteStream(VirtualDiskTarget target, MemoryStream stream)
        {
            // Each write command decoded from the stream goes to the same target through
            // WriteBytes, so it follows the same sector conversion.
            DiskDataAccumulator.ForEachWriteCommand(
                stream,
                command => WriteBytes(target, command.ByteOffset, command.ByteLength, command.Buffer),
                true);
        }

        public string ReadCustomMetadata(VirtualDiskTarget target, string key)
        {
            return ReadCustomMetadata(target, key, VirtualDiskCustomMetadataLocation.File);
        }

        public string ReadCustomMetadata(VirtualDiskTarget target, string key, VirtualDiskCustomMetadataLocation metadataLocation)
        {
            var handle = GetHandle(target, VirtualizationLocalization.NoSnapshotFileExists);
            // The key list is checked before reading, so a missing key gives null instead of a
            // library call for an absent entry.
            return VddkApi.GetMetadataKeys(handle).Contains(key) ? VddkApi.ReadMetadata(handle, key) : null;
        }

        public void WriteCustomMetadata(VirtualDiskTarget target, string key, string value)
        {
            WriteCustomMetadata(target, key, value, VirtualDiskCustomMetadataLocation.File);
        }

        public void WriteCustomMetadata(VirtualDiskTarget target, string key, string value, VirtualDiskCustomMetadataLocation metadataLocation)
        {
            VddkApi.WriteMetadata(GetHandle(target, VirtualizationLocalization.NoSnapshotFileExists), key, value);
        }

        public void Dispose()
        {
            // The snapshot is closed first, then the base; the handles are set to null so a second
            // Dispose does nothing.
            CloseSnapshot();
            if (_baseHandle != null)
            {
                _baseHandle.Dispose();
                _baseHandle = null;
            }
        }

        /// <summary>
        /// Opens the snapshot disk and mounts it.
        /// </summary>
        protected void OpenSnapshot(string snapshotPath)
        {
            _snapshotHandle = VddkApi.Open(Connection, snapshotPath, OpenFlags);
            SnapshotFileName = snapshotPath;
            // Clearing the flag makes a freshly opened snapshot the mounted layer, even if
            // MountBase was called earlier.
            _baseMounted = false;
        }

        protected void CloseSnapshot()
        {
            if (_snapshotHandle != null)
            {
                _snapshotHandle.Dispose();
                _snapshotHandle = null;
                // The file name is cleared together with the handle, so HasSnapshot and
                // SnapshotFileName stay in step.
                SnapshotFileName = null;
            }
        }

        /// <summary>
        /// Makes the snapshot layer a new image whose parent is the base as it is now.
        /// </summary>
        protected void InitializeSnapshotUuidMetadata()
        {
            if (!HasSnapshot)
            {
                throw new InvalidOperationException(VirtualizationLocalization.NoSnapshotFileExists);
            }

            // The base's UUIDs are read through ReadUuid, so a missing or unparsable base UUID
            // becomes Guid.Empty in the snapshot's parent keys.
            VddkApi.WriteMetadata(_snapshotHandle, ParentUuidKey, ReadUuid(_baseHandle, ImageUuidKey).ToString());
            VddkApi.WriteMetadata(_snapshotHandle, ParentModificationUuidKey, ReadUuid(_baseHandle, ModificationUuidKey).ToString());
            // A new image UUID and a new modification UUID set the snapshot apart from its parent.
            VddkApi.WriteMetadata(_snapshotHandle, ImageUuidKey, Guid.NewGuid().ToString());
            VddkApi.WriteMetadata(_snapshotHandle, ModificationUuidKey, Guid.NewGuid().ToString());
        }

        private void WriteBytes(VirtualDiskTarget target, ulong byteOffset, ulong byteLength, IBuffer<byte> buffer)
        {
            var handle = GetHandle(target, VirtualizationLocalization.VirtDiskDoesntHaveAnySSSoCannotWrite);
            var data = new byte[byteLength];
            // Copies byteLength bytes starting at the buffer's StartingOffset; as with Read, the
            // offset and length must be multiples of SectorSize.
            Array.Copy(buffer.Block, buffer.StartingOffset, data, 0, data.Length);
            VddkApi.Write(handle, byteOffset / SectorSize, byteLength / SectorSize, data);
        }

        private IVddkDiskHandle GetHandle(VirtualDiskTarget target, string noSnapshotMessage)
        {
            // Base always resolves to the base handle, even when no snapshot exists.
            if (target == VirtualDiskTarget.Base)
            {
                return _baseHandle;
            }

            if (target == VirtualDiskTarget.Snapshot)
            {
                // Each caller passes its own message, so a read, a write or a metadata call
                // without a snapshot throws with wording that fits the call.
                if (!HasSnapshot)
                {
                    throw new InvalidOperationException(noSnapshotMessage);
                }

                return _snapshotHandle;
            }

            // Any other target resolves to the mounted layer.
            return Handle;
        }

        private Guid ReadUuid(IVddkDiskHandle handle, string key)
        {
            Guid value;
            // The key list is checked before reading; an absent key or an unparsable value gives
            // Guid.Empty.
            return VddkApi.GetMetadataKeys(handle).Contains(key) && Guid.TryParse(VddkApi.ReadMetadata(handle, key), out value) ? value : Guid.Empty;
        }

        private static Guid IdFromPath(string path)
        {
            using (var md5 = MD5.Create())
            {
                // MD5 yields 16 bytes, exactly the size a Guid takes, so the hash becomes the id
                // directly.
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(path.ToUpperInvariant())));
            }
        }
    }
}
