/*
 * Gives a read-only stream over one S3 object, fetching each requested slice with a ranged GET
 * straight into the caller's buffer. The base stream decides which slices to fetch and how many
 * run at once, up to maxDownloadThreads; this class performs one fetch together with its retries.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Amazon.S3;
using Amazon.S3.IO;
using Amazon.S3.Model;

namespace Replay.Common.Implementation.Cloud.Amazon
{
    internal sealed class AmazonReadStream: BaseCloudReadStream
    {
        private readonly IAmazonS3Client _client;
        private readonly string _bucketName;
        private readonly string _key;

        public AmazonReadStream(IAmazonS3Client client, string bucketName, string key, uint maxDownloadThreads):
            base(maxDownloadThreads)
        {
            _client = client;
            _bucketName = bucketName;
            _key = key;
            // The object length is read once, at construction, by a metadata request.
            LengthInternal = new S3FileInfo(_client, _bucketName, _key).Length;
        }

        protected override void DownloadData(ReadDataRequest downloadRequest)
        {
            var request = new GetObjectRequest
            {
                BucketName = _bucketName,
                Key = _key,
                ByteRange = new ByteRange(Position + Convert.ToInt64(downloadRequest.Offset), Position + Convert.ToInt64(downloadRequest.Offset) + downloadRequest.BytesCount - 1)
            };

            // RetryCount + 1 attempts in all; only IOException is retried, after waiting Delay,
            // and the last failure is rethrown.
            for (int i = 0; i <= _client.RetryCount; i++)
            {
                var stopWatch = new Stopwatch();
                stopWatch.Start();
                try
                {
                    using (var response = _client.GetObject(request))
                    {
                        int offset = Convert.ToInt32(downloadRequest.OriginalReadRequest.BlockOffset +
                                                     downloadRequest.Offset);
                        int bytesCount = Convert.ToInt32(downloadRequest.BytesCount);
                        // A fixed window of bytesCount bytes over the caller's buffer at
                        // BlockOffset + Offset, so the data lands in place and cannot grow past
                        // the slice.
                        using (var destinationStream = new MemoryStream(downloadRequest.OriginalReadRequest.DataBuffer,
                            offset, bytesCount, true))
                        using (var downloadStream = response.ResponseStream)
                        {
                            downloadStream.CopyTo(destinationStream);
                            int length = Convert.ToInt32(destinationStream.Position);
                            // Reports the number of bytes actually copied, which is less than
                            // requested if the response was shorter.
                            downloadRequest.ProcessBytes(length);
                        }

                        break;
                    }
                }
                catch (IOException e)
                {
                    Logger.DebugException(e, string.Format(CultureInfo.InvariantCulture, "Failed to download data. Current try is {0}", i));

                    if (i == _client.RetryCount)
                    {
                        throw;
                    }

                    Thread.Sleep(_client.Delay);
                }
                finally
                {
                    stopWatch.Stop();
                    // Each attempt, whether successful or failed, is logged with its duration and
                    // byte range.
                    if (stopWatch.ElapsedMilliseconds > 0)
                        BackupLogger.Debug(
                            "Read request: elapsed {0}; position {1}; start position {2}; end position {3}",
                            stopWatch.ElapsedMilliseconds, Position + Convert.ToInt64(downloadRequest.Offset),
                            request.ByteRange.Start, request.ByteRange.End);
                }
            }
        }
    }
}
