/*
 * Runs storage operations against Google Cloud Storage through one StorageService client, with
 * buckets as containers and objects that share a name prefix as folders. The constructor builds a
 * certificate-based service-account credential and the client, and every method uses that client
 * until Dispose releases it. The listing methods follow NextPageToken until the server returns
 * none, so each gathers every page before it returns. Whole-file upload and download run a chunked
 * media transfer and block until it ends. GetWriterInternal and GetReaderInternal return streams
 * that move data in parts over the same client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Download;
using Google.Apis.Services;
using Google.Apis.Storage.v1;
using Google.Apis.Storage.v1.Data;
using Google.Apis.Upload;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Cloud.Google;
using Replay.Common.Implementation.HotFix;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using BufferedStream = Replay.Common.Implementation.HotFix.BufferedStream;
using Object = Google.Apis.Storage.v1.Data.Object;

namespace Replay.Common.Implementation.Cloud.Google
{
	public sealed class GoogleCloudProvider : CloudProvider, IGoogleCloudProvider
	{
		/// <summary>
		/// The certificate is loaded with its private key as exportable so the credential can sign
		/// token requests. Trimming and re-adding the slash makes "token" and "storage/v1/" append
		/// as path segments: an endpoint ending in "/api//" becomes "/api/" before either is added.
		/// </summary>
		public GoogleCloudProvider(GoogleCredentials credentials, GoogleCloudConfiguration configuration, bool useMountBufferForReadStream)
		{
			_projectId = credentials.ProjectId;
			_configuration = configuration;
			_useMountBufferForReadStream = useMountBufferForReadStream;
			X509Certificate2 certificate = new X509Certificate2(credentials.CertificateFilePath, credentials.PrivateKey, X509KeyStorageFlags.Exportable);
			// A service endpoint, when given, serves both the token and the storage API.
			string endpoint = string.IsNullOrEmpty(credentials.ServiceEndpoint) ? null : credentials.ServiceEndpoint.TrimEnd('/') + "/";
			// With no endpoint, the standard OIDC token URL is used. The only scope requested is
			// read-write storage access.
			ServiceAccountCredential credential = new ServiceAccountCredential(new ServiceAccountCredential.Initializer(credentials.ServiceAccountEmail, endpoint == null ? GoogleAuthConsts.OidcTokenUrl : endpoint + "token")
			{
				Scopes = new[] { StorageService.Scope.DevstorageReadWrite }
			}.FromCertificate(certificate));
			// A null BaseUri leaves the library's default storage address in place.
			_client = new StorageService(new BaseClientService.Initializer
			{
				HttpClientInitializer = credential,
				BaseUri = endpoint == null ? null : endpoint + "storage/v1/"
			});
		}
		public override long MaxFileSizeMB
		{
			get
			{
				return _configuration.MaxFileSizeMB;
			}
		}

		protected override bool IsAppendUploadSupported
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Probes with a bucket Get. A 404 means the bucket is absent; any other API error, such as
		/// a permission denial, is rethrown instead of being read as "missing".
		/// </summary>
		public override bool IsContainerExists(string containerName)
		{
			try
			{
				_client.Buckets.Get(containerName).Execute();
				return true;
			}
			catch (GoogleApiException ex)
			{
				if (ex.HttpStatusCode == HttpStatusCode.NotFound)
				{
					return false;
				}
				throw;
			}
		}

		/// <summary>
		/// Sums Size over every object whose name starts with path, across all pages, and counts
		/// objects without a Size as zero. The prefix is used exactly as given, so "a" matches both
		/// "a/x" and "ab/y".
		/// </summary>
		public override long GetFolderSize(string containerName, string path)
		{
			ObjectsResource.ListRequest request = _client.Objects.List(containerName);
			request.Prefix = path;
			ulong sizeBytes = 0;
			Objects response;
			do
			{
				response = request.Execute();
				if (response.Items != null)
				{
					sizeBytes += response.Items.Where(x => x.Size.HasValue)
						.Select(x => x.Size.Value)
						.Sum();
				}
				request.PageToken = response.NextPageToken;
			} while (response.NextPageToken != null);
			return (long)sizeBytes;
		}

		/// <summary>
		/// A folder has no object of its own here. It exists only when at least one object name
		/// begins with the normalized folder prefix.
		/// </summary>
		public override bool IsFolderExists(string containerName, string path)
		{
			string normalizedPath = CloudProviderRoutines.GetNormalizedCloudFolderPath(path);
			return EnumerateItems(containerName, normalizedPath).Any<string>(x => x.StartsWith(normalizedPath, StringComparison.Ordinal));
		}

		/// <summary>
		/// This is a server-side copy, so the object's bytes are not streamed through this process.
		/// </summary>
		public override void CopyFile(string sourceContainer, string sourcePath, string targetContainer, string targetPath)
		{
			Object body = new Object();
			_client.Objects.Copy(body, sourceContainer, sourcePath, targetContainer, targetPath).Execute();
		}

		/// <summary>
		/// The size comes from object metadata, and a missing Size reads as 0. A missing object
		/// makes Execute throw instead of returning 0.
		/// </summary>
		protected override long GetFileSizeInternal(string containerName, string path)
		{
			return (long)(_client.Objects.Get(containerName, path).Execute().Size ?? 0);
		}

		protected override IEnumerable<string> ListContainersInternal()
		{
			// Every page of buckets is returned by following the page token.
			BucketsResource.ListRequest request = _client.Buckets.List(_projectId);
			List<string> list = new List<string>();
			Buckets response;
			do
			{
				response = request.Execute();
				if (response.Items != null)
				{
					list.AddRange(response.Items.Select(x => x.Name));
				}
				request.PageToken = response.NextPageToken;
			} while (response.NextPageToken != null);
			return list.ToArray();
		}

		/// <summary>
		/// With Delimiter set, the service folds deeper names into Prefixes, so only immediate
		/// subfolders come back. With a slash delimiter, objects "a/b/c" and "a/d" under prefix
		/// "a/" yield just "a/b/".
		/// </summary>
		protected override IEnumerable<string> ListFoldersInternal(string containerName, string path)
		{
			ObjectsResource.ListRequest request = _client.Objects.List(containerName);
			request.Prefix = CloudProviderRoutines.GetNormalizedCloudFolderPath(path);
			request.Delimiter = CloudConstants.Delimiter;
			List<string> list = new List<string>();
			Objects response;
			do
			{
				response = request.Execute();
				if (response.Prefixes != null)
				{
					list.AddRange(response.Prefixes);
				}
				request.PageToken = response.NextPageToken;
			} while (response.NextPageToken != null);
			return list;
		}

		/// <summary>
		/// No delimiter is set, so the result also includes objects inside nested folders. Names
		/// are full object names, not names relative to path.
		/// </summary>
		protected override IEnumerable<string> ListFilesInternal(string containerName, string path)
		{
			ObjectsResource.ListRequest request = _client.Objects.List(containerName);
			request.Prefix = CloudProviderRoutines.GetNormalizedCloudPath(path);
			List<string> list = new List<string>();
			Objects response;
			do
			{
				response = request.Execute();
				if (response.Items != null)
				{
					list.AddRange(response.Items
						.Select(x => x.Name));
				}
				request.PageToken = response.NextPageToken;
			} while (response.NextPageToken != null);
			return list;
		}

		/// <summary>
		/// Same probe as IsContainerExists: only a 404 means false, and every other API error
		/// propagates.
		/// </summary>
		protected override bool IsFileExistsInternal(string containerName, string path)
		{
			try
			{
				_client.Objects.Get(containerName, path).Execute();
				return true;
			}
			catch (GoogleApiException ex)
			{
				if (ex.HttpStatusCode == HttpStatusCode.NotFound)
				{
					return false;
				}
				throw;
			}
		}

		/// <summary>
		/// Creates the bucket in the credential's project with default settings. If the name is
		/// already taken, Execute throws.
		/// </summary>
		protected override void CreateContainerInternal(string name)
		{
			_client.Buckets.Insert(new Bucket
			{
				Name = name
			}, _projectId)
			.Execute();
		}

		/// <summary>
		/// The body carries only the object name. The stream is sent in chunks of WriteBufferSize,
		/// and this call blocks until the upload finishes.
		/// </summary>
		protected override void UploadFileInternal(string containerName, Stream inputStream, string targetPath, FileLoadOption fileLoadOption, CancellationToken token, Action<ulong> progressCallback)
		{
			Object body = new Object
			{
				Name = targetPath
			};
			ObjectsResource.InsertMediaUpload request = _client.Objects.Insert(body, containerName, inputStream, ContentType);
			request.ChunkSize = _configuration.WriteBufferSize;
			Task<IUploadProgress> uploadTask = request.UploadAsync(token);
			// Wait(token) throws OperationCanceledException when the token is cancelled. A Failed
			// status rethrows the exception the library captured, so failures surface as
			// exceptions rather than a status.
			uploadTask.Wait(token);
			if (uploadTask.Result.Status == UploadStatus.Failed)
			{
				throw uploadTask.Result.Exception;
			}
		}

		/// <summary>
		/// Streams the object into outputStream in chunks of ReadBufferSize and blocks until the
		/// download ends. A Failed status rethrows the library's exception.
		/// </summary>
		protected override void DownloadFileInternal(string containerName, string sourcePath, Stream outputStream, FileLoadOption fileLoadOption, CancellationToken token, Action<ulong> progressCallback)
		{
			ObjectsResource.GetRequest request = _client.Objects.Get(containerName, sourcePath);
			request.MediaDownloader.ChunkSize = _configuration.ReadBufferSize;
			Task<IDownloadProgress> downloadTask = request.DownloadAsync(outputStream, token);
			downloadTask.Wait(token);
			if (downloadTask.Result.Status == DownloadStatus.Failed)
			{
				throw downloadTask.Result.Exception;
			}
		}

		protected override void DeleteContainerInternal(string name)
		{
			_client.Buckets.Delete(name).Execute();
		}

		protected override void DeleteFileInternal(string containerName, string path)
		{
			_client.Objects.Delete(containerName, CloudProviderRoutines.GetNormalizedCloudPath(path)).Execute();
		}

		/// <summary>
		/// Deletes objects one request at a time. If a request fails partway, the objects not yet
		/// reached stay in place.
		/// </summary>
		protected override void DeleteFolderInternal(string containerName, string path)
		{
			EnumerateItems(containerName, CloudProviderRoutines.GetNormalizedCloudFolderPath(path))
				.ForEach(x => _client.Objects.Delete(containerName, x).Execute());
		}

		protected override Stream GetWriterInternal(string containerName, string path, CancellationToken cancellationToken, Action<ulong> progressCallback)
		{
			return new GoogleWriteStream(_client, containerName, path, cancellationToken, progressCallback);
		}

		/// <summary>
		/// The buffer size is MountBufferSize when _useMountBufferForReadStream is set, otherwise
		/// ReadBufferSize. Small reads are served from that buffer instead of each becoming its own
		/// ranged request.
		/// </summary>
		protected override Stream GetReaderInternal(string containerName, string path)
		{
			int bufferSize = _useMountBufferForReadStream ? _configuration.MountBufferSize : _configuration.ReadBufferSize;
			return new BufferedStream(new GoogleReadStream(_client, containerName, path, _configuration.MaxDownloadThreads), bufferSize);
		}

		/// <summary>
		/// Listing buckets needs a token and an authorized call, so bad credentials or a wrong
		/// project fail here.
		/// </summary>
		protected override void VerifyConnectInternal()
		{
			_client.Buckets.List(_projectId).Execute();
		}

		/// <summary>
		/// Collects the full names of all objects whose names start with prefix, across every page,
		/// before returning. IsFolderExists and DeleteFolderInternal depend on it.
		/// </summary>
		protected override IEnumerable<string> EnumerateItems(string containerName, string prefix)
		{
			ObjectsResource.ListRequest request = _client.Objects.List(containerName);
			request.Prefix = prefix;
			List<string> list = new List<string>();
			Objects response;
			do
			{
				response = request.Execute();
				if (response.Items != null)
				{
					list.AddRange(response.Items.Select(x => x.Name));
				}
				request.PageToken = response.NextPageToken;
			} while (response.NextPageToken != null);
			return list;
		}

		protected override Exception GetProviderException(string message, Exception innerException = null)
		{
			return new GoogleCloudProviderException(message, innerException);
		}

		/// <summary>
		/// Setting _client to null after disposing it makes a repeated Dispose skip the client.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (_client != null)
				{
					_client.Dispose();
					_client = null;
				}
			}
			base.Dispose(disposing);
		}

		private const string ContentType = "application/octet-stream";

		private readonly GoogleCloudConfiguration _configuration;

		private readonly bool _useMountBufferForReadStream;

		private readonly string _projectId;

		private StorageService _client;
	}
}
