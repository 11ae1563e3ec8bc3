using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// A finished read or write: the buffer and the byte range of the file it covered.
    /// </summary>
    public class NativeIOOp
    {
        public IBuffer<byte> Buffer { get; set; }

        public ulong Offset { get; set; }

        public ulong Length { get; set; }
    }
}
