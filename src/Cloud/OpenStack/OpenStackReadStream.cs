/*
 * Reads an OpenStack object through ranged GET requests, writing each response straight into the
 * buffer of a pending read. The constructor fetches the object's headers once and sets the stream
 * length from Content-Length. DownloadData serves each ReadDataRequest issued by the
 * BaseCloudReadStream base, which is given maxDownloadThreads.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using net.openstack.Providers.Rackspace;

namespace Replay.Common.Implementation.Cloud.OpenStack
{
    public class OpenStackReadStream : BaseCloudReadStream
    {
        public const int DefaultChunkSize = 1024 * 1024;

        private readonly CloudFilesProvider _filesProvider;
        private readonly string _containerName;
        private readonly string _fileName;
        private readonly int _bufferSize;

        public OpenStackReadStream(CloudFilesProvider filesProvider, string containerName, string fileName, uint maxDownloadThreads,
            int bufferSize = DefaultChunkSize)
            : base(maxDownloadThreads)
        {
            _filesProvider = filesProvider;
            _containerName = containerName;
            _fileName = fileName;
            LengthInternal =
                long.Parse(
                    _filesProvider.GetObjectHeaders(containerName, fileName)["Content-Length"],
                    CultureInfo.InvariantCulture);
            _bufferSize = bufferSize;
        }

        protected override void DownloadData(ReadDataRequest downloadRequest)
        {
            // Absolute byte range is current Position plus the request offset, with an inclusive
            // end: Position 1000, Offset 200 and 100 bytes give bytes=1200-1299.
            long startOffset = Position + Convert.ToInt64(downloadRequest.Offset);
            long endOffset = Position + Convert.ToInt64(downloadRequest.Offset) + downloadRequest.BytesCount - 1;

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            try
            {
				int offset = Convert.ToInt32(downloadRequest.OriginalReadRequest.BlockOffset + downloadRequest.Offset);
				int count = Convert.ToInt32(downloadRequest.BytesCount);
				// Wraps the destination slice of the caller's buffer so the download writes in
				// place and cannot grow past count bytes.
				using (var stream = new MemoryStream(downloadRequest.OriginalReadRequest.DataBuffer, offset, count))
                {
                    var headers = new System.Collections.Generic.Dictionary<string, string>();
                    headers["Range"] = string.Format(CultureInfo.InvariantCulture, "bytes={0}-{1}",
                            startOffset, endOffset);
                    _filesProvider.GetObject(_containerName, _fileName, stream, _bufferSize, headers);

                    // The stream position after the download is the number of bytes actually
                    // received, which may be fewer than requested.
                    int bytesProcessed = Convert.ToInt32(stream.Position);
                    downloadRequest.ProcessBytes(bytesProcessed);
                }
            }
            finally
            {
                stopwatch.Stop();

                // Timing is logged in finally, so failed requests are logged too, but only when
                // they took at least one millisecond.
                if (stopwatch.ElapsedMilliseconds > 0)
                {
                    BackupLogger.Debug("Read request: elapsed {0}; position {1}; start position {2}; end position {3}",
                        stopwatch.ElapsedMilliseconds, (Position + Convert.ToInt64(downloadRequest.Offset)), startOffset, endOffset);
                }
            }
        }
    }
}
