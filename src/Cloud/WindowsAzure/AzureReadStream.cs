/*
 * Reads an Azure block blob by serving ranged download requests for the base read stream, which is
 * given the download thread limit. Each request copies its byte range directly into the original
 * request's buffer and reports the downloaded byte count back through it.
 */
using System;
using System.Diagnostics;
using Microsoft.WindowsAzure.Storage.Blob;
using Replay.Common.Contracts.Cloud;

namespace Replay.Common.Implementation.Cloud.WindowsAzure
{
    internal sealed class AzureReadStream : BaseCloudReadStream
    {
        private readonly CloudBlockBlob _blockBlob;
        private readonly BlobRequestOptions _blobRequestOptions;

        public AzureReadStream(CloudBlobClient blobClient, string containerName, string path, uint maxDownloadThreads,
            BlobRequestOptions blobRequestOptions) : base(maxDownloadThreads)
        {
            _blobRequestOptions = blobRequestOptions;
            var containerReference = blobClient.GetContainerReference(containerName);
            _blockBlob = containerReference.GetBlockBlobReference(path);
            // Fetches the blob attributes from the service during construction, so the stream
            // length is known before any read.
            _blockBlob.FetchAttributes();
            LengthInternal = _blockBlob.Properties.Length;
        }

        protected override void DownloadData(ReadDataRequest downloadRequest)
        {
            // The blob range is absolute: the stream position plus the request offset, with an
            // inclusive end. For example, position 1000, offset 200 and 100 bytes give the range
            // 1200 to 1299.
            long startPosition = Position + Convert.ToInt64(downloadRequest.Offset);
            long endPosition = Position + Convert.ToInt64(downloadRequest.Offset) + downloadRequest.BytesCount - 1;

            var stopWatch = new Stopwatch();
            stopWatch.Start();

            try
            {
                // Convert.ToInt32 throws OverflowException if the buffer offset or the byte count
                // exceeds int range.
                var bufferOffset = Convert.ToInt32(downloadRequest.OriginalReadRequest.BlockOffset + downloadRequest.Offset);
                var bytesCount = Convert.ToInt32(downloadRequest.BytesCount);
                int processedBytes = _blockBlob.DownloadRangeToByteArray(downloadRequest.OriginalReadRequest.DataBuffer, bufferOffset, startPosition, bytesCount, null, _blobRequestOptions);
                downloadRequest.ProcessBytes(processedBytes);
            }
            finally
            {
                stopWatch.Stop();
                // This runs in finally, so failed downloads are logged too, but only those that
                // took at least one millisecond.
                if(stopWatch.ElapsedMilliseconds > 0)
                {
                    BackupLogger.Debug("Read request: elapsed {0}; position {1}; start position {2}; end position {3}", stopWatch.ElapsedMilliseconds, Position + Convert.ToInt64(downloadRequest.Offset), startPosition, endPosition);
                }
            }
        }
    } 
}
