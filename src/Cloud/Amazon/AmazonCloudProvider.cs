/*
 * Exposes Amazon S3 buckets and objects through the cloud provider contract, and runs
 * import/export seeding jobs through the Amazon Import/Export service. The constructor builds both
 * SDK clients once, choosing either a region or a custom endpoint. Every other member reuses those
 * two clients until Dispose releases them. Folder and file queries go through S3DirectoryInfo and
 * S3FileInfo views, and listed names pass through RemoveBucket. Uploads and readers hand the work
 * to AmazonWriteStream and AmazonReadStream, which run their own parallel part transfers sized by
 * the configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Amazon;
using Amazon.ImportExport;
using Amazon.ImportExport.Model;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.IO;
using Amazon.S3.Model;
using Replay.Common.Contracts.Cloud.Amazon;
using Replay.Common.Contracts.Cloud.Amazon.Seeding;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Implementation.HotFix;

namespace Replay.Common.Implementation.Cloud.Amazon
{
    public sealed class AmazonCloudProvider : CloudProvider, IAmazonCloudProvider
    {
        private readonly AmazonCloudConfiguration _configuration;
        private readonly bool _useMountBufferForReadStream;
        /// <summary>
        /// Used whenever no custom endpoint is given, and as the first guess before a bucket's
        /// actual region is looked up.
        /// </summary>
        private readonly RegionEndpoint _defaultRegion = RegionEndpoint.USEast1;
        /// <summary>
        /// Built last in InitializeClients so that it gets the final region; Dispose sets it to
        /// null.
        /// </summary>
        private IAmazonImportExport _seedingClient;
        private IAmazonS3Client _client;

        /// <summary>
        /// Builds the clients at once. With a container name and no custom endpoint this makes a
        /// network call to find the bucket's region, so construction can throw on bad credentials
        /// or an unreachable service.
        /// </summary>
        public AmazonCloudProvider(AmazonCredentials credentials, AmazonCloudConfiguration configuration, string containerName, bool useMountBufferForReadStream)
        {
            _configuration = configuration;
            _useMountBufferForReadStream = useMountBufferForReadStream;
            InitializeClients(credentials, containerName);
        }

        #region implementation ICloudProvider

        public override long MaxFileSizeMB => _configuration.MaxFileSizeMB;

        /// <summary>
        /// Reports that this provider cannot append to an existing object; objects are written
        /// whole through multipart uploads.
        /// </summary>
        protected override bool IsAppendUploadSupported => false;

        public override bool IsContainerExists(string containerName)
        {
            // Lists the buckets owned by the credentials and compares names with ordinal,
            // case-sensitive equality.
            return _client.ListBuckets().Buckets.Any(x => x.BucketName == containerName);
        }
        
        public override long GetFolderSize(string containerName, string path)
        {
            // Adds up the lengths of all objects under the prefix, recursing into every subfolder;
            // a folder with no objects gives 0.
            return new S3DirectoryInfo(_client, containerName, path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(x => x.Length);
        }
        
        public override bool IsFolderExists(string containerName, string path)
        {
            return new S3DirectoryInfo(_client, containerName, path).Exists;
        }

        public override void CopyFile(string sourceContainer, string sourcePath, string targetContainer, string targetPath)
        {
            // Server-side copy: the object's bytes stay in S3 and do not pass through this
            // process.
            var request = new CopyObjectRequest
            {
                SourceBucket = sourceContainer,
                SourceKey = sourcePath,
                DestinationBucket = targetContainer,
                DestinationKey = targetPath
            };

            _client.CopyObject(request);
        }

        #endregion

        /// <summary>
        /// Sends a full job request with ValidateOnly set, so the service checks the generated
        /// manifest without creating a job; a rejected manifest surfaces as the exception thrown by
        /// CreateJob.
        /// </summary>
        public void ValidateRequest(SeedJobRequest request)
        {
            var createJobRequest = new CreateJobRequest
            {
                ValidateOnly = true,
                JobType = request is ImportJobRequest ? JobType.Import : JobType.Export,
                Manifest = AmazonHelper.GenerateSeedManifest(request)
            };
            _seedingClient.CreateJob(createJobRequest);
        }

        /// <summary>
        /// Same manifest as ValidateRequest but without ValidateOnly, so a real job is created; the
        /// returned job id is discarded, and jobs are found later through SeedJobList.
        /// </summary>
        public void CreateJob(SeedJobRequest request)
        {
            var createJobRequest = new CreateJobRequest
            {
                JobType = request is ImportJobRequest ? JobType.Import : JobType.Export,
                Manifest = AmazonHelper.GenerateSeedManifest(request)
            };
            _seedingClient.CreateJob(createJobRequest);
        }

        /// <summary>
        /// Replaces the job's type and manifest with ones generated from the request; jobId must
        /// name a job the service knows.
        /// </summary>
        public void UpdateJob(string jobId, SeedJobRequest request)
        {
            var updateJobRequest = new UpdateJobRequest
            {
                JobId = jobId,
                JobType = request is ImportJobRequest ? JobType.Import : JobType.Export,
                Manifest = AmazonHelper.GenerateSeedManifest(request)
            };
            _seedingClient.UpdateJob(updateJobRequest);
        }

        public void CancelJob(string jobId)
        {
            var cancelRequest = new CancelJobRequest { JobId = jobId };
            _seedingClient.CancelJob(cancelRequest);
        }

        /// <summary>
        /// One ListJobs call followed by one GetStatus call per job, so the cost grows with the
        /// number of jobs, and any failing status call aborts the whole list.
        /// </summary>
        public IEnumerable<SeedJob> SeedJobList()
        {
            var jobList = _seedingClient.ListJobs();
            List<SeedJob> seedJobs = new List<SeedJob>();
            foreach (var job in jobList.Jobs)
            {
                var statusRequest = new GetStatusRequest { JobId = job.JobId };
                var status = _seedingClient.GetStatus(statusRequest);
                seedJobs.Add(new SeedJob
                {
                    Id = status.JobId,
                    CreationDate = status.CreationDate,
                    SeedType = status.JobType.AsJobType(),
                    Status = status.ProgressCode.ParseEnum(SeedJobStatus.Unknown),
                    StatusMessage = status.ProgressMessage,
                    LocationStatus = status.LocationCode.ParseEnum(DeviceLocationStatus.Unknown),
                    LocationMessage = status.LocationMessage,
                    LocationCode = status.LocationCode,
                    Carrier = status.Carrier,
                    TrackingNumber = status.TrackingNumber,
                    LogKey = status.LogKey,
                    LogBucket = status.LogBucket,
                });
            }

            return seedJobs;
        }

        #region Protected members

        /// <summary>
        /// Resumes into outputStream: bytes it already holds count as downloaded, and only the rest
        /// is requested. For a 1000-byte object and a stream already holding 400 bytes, the range
        /// is 400..999, since ByteRange ends are inclusive.
        /// </summary>
        protected override void DownloadFileInternal(string containerName, string sourcePath, Stream outputStream,
            FileLoadOption fileLoadOption, CancellationToken token, Action<ulong> progressCallback)
        {
            var downloadBytes = outputStream.Length;
            var fileSize = GetFileSize(containerName, sourcePath);
            var request = new GetObjectRequest
            {
                BucketName = containerName,
                ByteRange = new ByteRange(downloadBytes, fileSize - 1),
                Key = sourcePath
            };
            using (var response = _client.GetObject(request))
            {
                response.ResponseStream.ProcessData(outputStream, _configuration.ReadBufferSize, token, progressCallback);
            }
        }

        /// <summary>
        /// Writes through GetWriter, whose stream uploads parts in the background; leaving the
        /// using block disposes it, which completes or aborts the multipart upload and throws any
        /// recorded upload error.
        /// </summary>
        protected override void UploadFileInternal(string containerName, Stream inputStream, string targetPath,
            FileLoadOption fileLoadOption, CancellationToken token, Action<ulong> progressCallback)
        {
            using (var outputStream = GetWriter(containerName, targetPath, token))
            {
                inputStream.ProcessData(outputStream, _configuration.WriteBufferSize, token, progressCallback);
            }
        }

        protected override long GetFileSizeInternal(string containerName, string path)
        {
            return new S3FileInfo(_client, containerName, path).Length;
        }

        protected override IEnumerable<string> ListContainersInternal()
        {
             return _client.ListBuckets().Buckets.Select(x => x.BucketName);
        }

        protected override IEnumerable<string> ListFoldersInternal(string containerName, string path)
        {
            // Entries come back as bucket-qualified full names and are cut to bucket-relative
            // paths by RemoveBucket.
            return new S3DirectoryInfo(_client, containerName, path).EnumerateDirectories().Select(x => RemoveBucket(x.FullName));
        }

        protected override IEnumerable<string> ListFilesInternal(string containerName, string path)
        {
            // Only files directly under the prefix; EnumerateItems gives the recursive list.
            return new S3DirectoryInfo(_client, containerName, path).EnumerateFiles().Select(x => RemoveBucket(x.FullName));
        }

        protected override bool IsFileExistsInternal(string containerName, string path)
        {
            return new S3FileInfo(_client, containerName, path).Exists;
        }

        protected override void CreateContainerInternal(string name)
        {
            _client.PutBucket(new PutBucketRequest { BucketName = name });
        }
        
        protected override void DeleteContainerInternal(string name)
        {
            _client.DeleteBucket(new DeleteBucketRequest { BucketName = name });
        }

        protected override void DeleteFileInternal(string containerName, string path)
        {
            new S3FileInfo(_client, containerName, path).Delete();
        }

        protected override void DeleteFolderInternal(string containerName, string path)
        {
            // Recursive delete removes every object under the prefix.
            new S3DirectoryInfo(_client, containerName, path).Delete(true);
        }

        protected override Stream GetWriterInternal(string containerName, string path, CancellationToken cancellationToken, Action<ulong> progressCallback)
        {
            // Constructing the stream starts the multipart upload at once; the upload finishes
            // only when the caller disposes the stream.
            return new AmazonWriteStream(_client, containerName, path, _configuration.MaxUploadThreads, cancellationToken, progressCallback);
        }

        protected override Stream GetReaderInternal(string containerName, string path)
        {
            // A reader for mounted use gets MountBufferSize, any other reader gets ReadBufferSize,
            // as the size of the buffering wrapper around the ranged-read stream.
            var bufferSize = _useMountBufferForReadStream? _configuration.MountBufferSize : _configuration.ReadBufferSize;
            var stream = new AmazonReadStream(_client, containerName, path, _configuration.MaxDownloadThreads);
            return new Common.Implementation.HotFix.BufferedStream(stream, bufferSize);
        }

        protected override void VerifyConnectInternal()
        {
            // A small authenticated call used as a check: credential, endpoint or network problems
            // throw here, and the result is ignored.
            _client.ListBuckets();
        }

        protected override IEnumerable<string> EnumerateItems(string containerName, string prefix)
        {
            return new S3DirectoryInfo(_client, containerName, prefix).EnumerateFiles("*", SearchOption.AllDirectories).Select(x => RemoveBucket(x.FullName));
        }

        protected override Exception GetProviderException(string message, Exception innerException = null)
        {
            return new AmazonCloudProviderException(message, innerException);
        }

        protected override void Dispose(bool disposing)
        {
            // Each client is set to null after disposal, so a repeated Dispose skips it.
            if (disposing)
            {
                if (_client != null)
                {
                    _client.Dispose();
                    _client = null;
                }

                if (_seedingClient != null)
                {
                    _seedingClient.Dispose();
                    _seedingClient = null;
                }
            }

            base.Dispose(disposing);
        }

        #endregion

        #region Private members

        /// <summary>
        /// Cuts everything up to and including the first ":\", so "bkt:\a\b.txt" becomes "a\b.txt";
        /// a name without ":\" is returned unchanged.
        /// </summary>
        private static string RemoveBucket(string path)
        {
            var pathIndex = path.IndexOf(":\\", StringComparison.OrdinalIgnoreCase);
            if (pathIndex != -1)
            {
                return path.Substring(pathIndex + 2);
            }

            return path;
        }

        private void InitializeClients(AmazonCredentials credentials, string containerName)
        {
            // Responses are read as the SDK's 3.x generation gave them: an empty collection, never
            // null (4.x leaves them null unless told otherwise), e.g. the buckets of an empty account.
            AWSConfigs.InitializeCollections = true;
            var configClient = CreateClientConfig<AmazonS3Config>();
            var configSeedClient = CreateClientConfig<AmazonImportExportConfig>();

            // With no custom endpoint both clients target the default region; a custom endpoint
            // replaces region selection entirely.
            if (string.IsNullOrEmpty(credentials.ServiceEndpoint))
            {
                configClient.RegionEndpoint = _defaultRegion;
                configSeedClient.RegionEndpoint = _defaultRegion;
            }
            else
            {
                configClient.ServiceURL = credentials.ServiceEndpoint;
                // Path-style addressing puts the bucket name in the URL path rather than in the
                // host name.
                configClient.ForcePathStyle = true;
                configSeedClient.ServiceURL = credentials.ServiceEndpoint;
            }

            _client = new AmazonS3Client(credentials.AccountName, credentials.AccountKey, configClient);

            // The region lookup runs only against Amazon's own endpoint and only when a bucket is
            // known.
            if (!string.IsNullOrEmpty(containerName) && string.IsNullOrEmpty(credentials.ServiceEndpoint))
            {
                var request = new GetBucketLocationRequest { BucketName = containerName };
                var response = _client.GetBucketLocation(request);

                var regionEndpoint = response.Location.AsRegionEndpoint();
                if (regionEndpoint != _defaultRegion)
                {
                    // The first client is disposed before being replaced; the same config objects
                    // are reused with only the region changed, so the seeding client below gets
                    // that region too.
                    _client.Dispose();
                    configClient.RegionEndpoint = regionEndpoint;
                    configSeedClient.RegionEndpoint = regionEndpoint;
                    _client = new AmazonS3Client(credentials.AccountName, credentials.AccountKey, configClient);
                }
            }

            _seedingClient = new AmazonImportExportClient(credentials.AccountName, credentials.AccountKey, configSeedClient);
        }

        /// <summary>
        /// Timeouts are applied only when positive, so a zero configured value leaves the SDK
        /// defaults in place.
        /// </summary>
        private TConfig CreateClientConfig<TConfig>() where TConfig : ClientConfig, new()
        {
            var config = new TConfig();
            var hasRequestTimeout = _configuration.RequestTimeout.TotalSeconds > 0;
            if (_configuration.StreamingTimeout.TotalMilliseconds > 0)
            {
                config.ReadWriteTimeout = _configuration.StreamingTimeout;
            }
            if (hasRequestTimeout)
            {
                config.Timeout = _configuration.RequestTimeout;
                // Retry count is one per second of request timeout; a 30-second timeout gives 30
                // retries.
                config.MaxErrorRetry = (int)(_configuration.RequestTimeout.TotalMilliseconds / 1000);
            }

            return config;
        }

        #endregion
    }
}
