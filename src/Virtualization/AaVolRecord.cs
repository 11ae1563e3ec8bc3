/*
 * A record holding an offset and a length, each an unsigned 64-bit value.
 */
namespace Replay.Common.Implementation.Virtualization
{
    struct AaVolRecord
    {
        public ulong Offset;
        public ulong Length;
    }
}
