/*
 * Describes one slice of a larger read at an offset within it, and forwards failure and progress
 * to the ReadOriginalRequest that owns the slice.
 */
using System;

namespace Replay.Common.Implementation.Cloud
{
    public class ReadDataRequest
    {
        public ReadDataRequest(ulong offset, long bytesCount, ReadOriginalRequest originalReadRequest)
        {
            Offset = offset;
            BytesCount = bytesCount;
            OriginalReadRequest = originalReadRequest;
        }

        public ReadOriginalRequest OriginalReadRequest { get; private set; }
        public ulong Offset { get; private set; }
        public long BytesCount { get; private set; }
        /// <summary>
        /// False when no original request is attached.
        /// </summary>
        public bool IsOriginalRequestFailed {get { return OriginalReadRequest != null && OriginalReadRequest.IsRequestFailed; }}

        public void FailRequest(Exception exception)
        {
            // Each forwarding method does nothing when no original request is attached.
            if(OriginalReadRequest != null)
            {
                OriginalReadRequest.FailRequest(exception, -1);
            }
        }

        public void Close()
        {
            ProcessBlock((int)BytesCount);
        }

        public void ProcessBlock(int blocksToProcess = 1)
        {
            if(OriginalReadRequest != null)
            {
                OriginalReadRequest.ProcessBlock(blocksToProcess);
            }
        }

        /// <summary>
        /// Reports progress in bytes, whereas ProcessBlock reports it in blocks.
        /// </summary>
        public void ProcessBytes(int processedBytes)
        {
            if(OriginalReadRequest != null)
            {
                OriginalReadRequest.ProcessBytes(processedBytes);
            }
        }
    }
}
