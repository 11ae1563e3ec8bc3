/*
 * Gives BaseCloudReadStream the length of one object and a way to fetch byte ranges of it. The
 * constructor makes one metadata request to get the length, with a missing size read as 0.
 * DownloadData then fetches each requested range straight into the caller's buffer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Google.Apis.Requests;
using Google.Apis.Storage.v1;
using Google.Apis.Storage.v1.Data;

namespace Replay.Common.Implementation.Cloud.Google
{
	internal sealed class GoogleReadStream : BaseCloudReadStream
	{
		public GoogleReadStream(StorageService client, string bucketName, string key, uint maxDownloadThreads) : base(maxDownloadThreads)
		{
			_getRequest = client.Objects.Get(bucketName, key);
			ulong? size = _getRequest.Execute().Size;
			LengthInternal = (size != null ? ((long?)size) : null) ?? 0L;
		}

		protected override void DownloadData(ReadDataRequest downloadRequest)
		{
			// The range is inclusive. For example, Position 1000, Offset 24 and BytesCount 100
			// give bytes 1024 to 1123.
			long fromPosition = Position + Convert.ToInt64(downloadRequest.Offset);
			long toPosition = Position + Convert.ToInt64(downloadRequest.Offset) + downloadRequest.BytesCount - 1;
			var downloadTimer = new Stopwatch();
			downloadTimer.Start();
			try
			{
				int offset = Convert.ToInt32(downloadRequest.OriginalReadRequest.BlockOffset + downloadRequest.Offset);
				int bytesCount = Convert.ToInt32(downloadRequest.BytesCount);
				// The writable MemoryStream wraps the target slice of DataBuffer, so the download
				// lands in place. Its final Position is the number of bytes actually written,
				// which is the count passed to ProcessBytes.
				using (var stream = new MemoryStream(downloadRequest.OriginalReadRequest.DataBuffer, offset, bytesCount, true))
				{
					_getRequest.DownloadPart(stream, fromPosition, bytesCount, CancellationToken.None);
					int processedBytesCount = Convert.ToInt32(stream.Position);
					downloadRequest.ProcessBytes(processedBytesCount);
				}
			}
			finally
			{
				downloadTimer.Stop();
				if (downloadTimer.ElapsedMilliseconds > 0)
				{
					BackupLogger.Debug("Read request: elapsed {0}; position {1}; start position {2}; end position {3}", downloadTimer.ElapsedMilliseconds, Position + Convert.ToInt64(downloadRequest.Offset), fromPosition, toPosition);
				}
			}
		}

		private readonly ObjectsResource.GetRequest _getRequest;
	}
}
