using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// One write of the copy pipeline: ByteLength bytes of Buffer (from its start) go to disk
    /// DiskNumber at ByteOffset. Offset and length are in bytes; SectorSize is the target disk's,
    /// set by the writer. FromVolume names the source volume, null for a disk's own sectors.
    /// </summary>
    public class DiskWriteCommand
    {
        public uint DiskNumber { get; set; }

        public ulong ByteOffset { get; set; }

        public ulong ByteLength { get; set; }

        public ulong SectorSize { get; set; }

        /// <summary>ByteOffset in sectors of SectorSize.</summary>
        public ulong SectorOffset => ByteOffset / SectorSize;

        /// <summary>ByteLength in sectors of SectorSize.</summary>
        public ulong SectorLength => ByteLength / SectorSize;

        public IBuffer<byte> Buffer { get; set; }

        public VolumeName FromVolume { get; set; }
    }
}
