using System;
using System.IO;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A disk of a target virtual machine. Read and Write take sector offsets and lengths;
    /// WriteStream takes the records DiskDataAccumulator writes (byte offsets and lengths).
    /// </summary>
    public interface IVirtualDisk : IDisposable
    {
        ulong SectorSize { get; }

        bool HasSnapshot { get; }

        string BaseFileName { get; }

        string SnapshotFileName { get; }

        void BeginBatch(VirtualDiskTarget target);

        void EndBatch();

        void Read(VirtualDiskTarget target, ulong sectorOffset, ulong sectorLength, ulong bytesPerSector, IBuffer<byte> buffer);

        void Write(VirtualDiskTarget target, ulong sectorOffset, ulong sectorLength, ulong bytesPerSector, IBuffer<byte> buffer);

        void WriteStream(VirtualDiskTarget target, MemoryStream stream);

        /// <summary>The value stored under key, null when none is.</summary>
        string ReadCustomMetadata(VirtualDiskTarget target, string key);

        void WriteCustomMetadata(VirtualDiskTarget target, string key, string value);
    }
}
