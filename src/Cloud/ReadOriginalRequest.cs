/*
 * A read request that fills a byte array given at construction, passing offset and count straight
 * to the base.
 */
using Replay.Common.Contracts.Cloud;

namespace Replay.Common.Implementation.Cloud
{
    public sealed class ReadOriginalRequest: ReadRequest<byte[]>
    {
        public ReadOriginalRequest(ulong offset, uint count, byte[] dataBuffer) : base(offset, count, dataBuffer){}
    }
}
