using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Google;
using Google.Apis.Download;
using Google.Apis.Storage.v1;

namespace Replay.Common.Implementation.Cloud.Google
{
	/// <summary>
	/// Part-wise transfers over the storage client's public API: a resumable upload session that
	/// is fed one part at a time (each but the last a multiple of 256 KiB, in order), and ranged
	/// downloads of one object.
	/// </summary>
	internal static class GoogleRequestExtensions
	{
		/// <summary>
		/// Answer of the upload session to a part that is not the last: the server keeps it.
		/// </summary>
		private const int ResumeIncomplete = 308;

		private static readonly ConditionalWeakTable<ObjectsResource.InsertMediaUpload, Uri> _sessions = new ConditionalWeakTable<ObjectsResource.InsertMediaUpload, Uri>();

		/// <summary>
		/// Opens the upload's resumable session; the parts then go with UploadPartAsync.
		/// </summary>
		public static void InitUpload(this ObjectsResource.InsertMediaUpload upload, CancellationToken cancellationToken)
		{
			var sessionUri = upload.InitiateSessionAsync(cancellationToken).GetAwaiter().GetResult();
			_sessions.Add(upload, sessionUri);
		}

		/// <summary>
		/// Sends <paramref name="size"/> bytes of <paramref name="buffer"/> as the object's bytes
		/// from <paramref name="position"/> on; the last part completes the object.
		/// </summary>
		public static async Task UploadPartAsync(this ObjectsResource.InsertMediaUpload upload, CancellationToken cancellationToken, byte[] buffer, long position, int size, bool isLastPart)
		{
			Uri sessionUri;
			if (!_sessions.TryGetValue(upload, out sessionUri))
			{
				throw new InvalidOperationException("The upload session is not open.");
			}

			var request = new HttpRequestMessage(HttpMethod.Put, sessionUri) { Content = new ByteArrayContent(buffer, 0, size) };
			request.Content.Headers.ContentRange = size > 0
				? (isLastPart ? new ContentRangeHeaderValue(position, position + size - 1, position + size) : new ContentRangeHeaderValue(position, position + size - 1))
				: new ContentRangeHeaderValue(position);
			using (var response = await upload.Service.HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
			{
				bool accepted = isLastPart ? response.IsSuccessStatusCode : (int)response.StatusCode == ResumeIncomplete;
				if (!accepted)
				{
					var message = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
					throw new GoogleApiException(upload.Service.Name, message) { HttpStatusCode = response.StatusCode };
				}
			}
		}

		/// <summary>
		/// Writes <paramref name="count"/> bytes of the object from <paramref name="from"/> on (or
		/// up to its end) into <paramref name="stream"/>. Parts of one request may be downloaded at
		/// the same time: each goes through its own request, as a request's downloader keeps one range.
		/// </summary>
		public static void DownloadPart(this ObjectsResource.GetRequest request, Stream stream, long from, int count, CancellationToken cancellationToken)
		{
			var part = new ObjectsResource.GetRequest(request.Service, request.Bucket, request.Object);
			var progress = part.DownloadRangeAsync(stream, new RangeHeaderValue(from, from + count - 1), cancellationToken).GetAwaiter().GetResult();
			if (progress.Status == DownloadStatus.Failed)
			{
				throw progress.Exception;
			}
		}
	}
}
