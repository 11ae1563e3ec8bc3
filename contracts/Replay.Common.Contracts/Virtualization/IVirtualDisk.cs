using System;
using System.IO;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A disk of a target virtual machine. Read and Write take sector offsets and lengths;
    /// WriteStream takes the records DiskDataAccumulator writes (byte offsets and lengths).
    /// A snapshot is a differencing layer over the base; Delete removes the layers named.
    /// </summary>
    public interface IVirtualDisk : IDisposable
    {
        Guid Id { get; }

        ulong TotalSectorCapacity { get; }

        ulong SectorSize { get; }

        bool HasSnapshot { get; }

        string BaseFileName { get; }

        string SnapshotFileName { get; }

        void BeginBatch(VirtualDiskTarget target);

        void EndBatch();

        void Read(VirtualDiskTarget target, ulong sectorOffset, ulong sectorLength, ulong bytesPerSector, IBuffer<byte> buffer);

        void Write(VirtualDiskTarget target, ulong sectorOffset, ulong sectorLength, ulong bytesPerSector, IBuffer<byte> buffer);

        void WriteStream(VirtualDiskTarget target, MemoryStream stream);

        void TakeSnapshot(Func<object, int, bool> progressCallback = null, object progressCallbackData = null);

        void Delete(VirtualDiskTarget target);

        /// <summary>The value stored under key, null when none is.</summary>
        string ReadCustomMetadata(VirtualDiskTarget target, string key, VirtualDiskCustomMetadataLocation metadataLocation = VirtualDiskCustomMetadataLocation.File);

        void WriteCustomMetadata(VirtualDiskTarget target, string key, string value, VirtualDiskCustomMetadataLocation metadataLocation = VirtualDiskCustomMetadataLocation.File);
    }
}
