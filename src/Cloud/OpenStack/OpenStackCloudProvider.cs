/*
 * Implements the generic cloud provider contract on an OpenStack object store, using a
 * Rackspace-style CloudIdentityProvider and CloudFilesProvider. The public constructor turns the
 * supplied credentials into a CloudIdentity and calls Initialize. Initialize must finish before
 * any other member is used, because every operation goes through _filesProvider or
 * _identityProvider. Folders are not stored as separate entries: folder queries list objects under
 * a normalized name prefix and derive folder names from the delimiter that follows the prefix.
 * Streamed transfers go through OpenstackWriteStream and OpenStackReadStream, while single-call
 * downloads and uploads report progress through ProgressCalculator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Cloud.OpenStack;
using Replay.Common.Implementation.HotFix;
using JSIStudios.SimpleRESTServices.Client.Json;
using net.openstack.Core.Domain;
using net.openstack.Providers.Rackspace;

namespace Replay.Common.Implementation.Cloud.OpenStack
{
    public class OpenStackCloudProvider : CloudProvider, IOpenStackCloudProvider
    {
        #region Fields

        /// <summary>
        /// Listing and bulk delete both work in chunks of this many object names; a listing chunk
        /// of exactly this size is taken to mean more objects may follow.
        /// </summary>
        private const int MaxObjectsCountPerOperation = 10000;
        /// <summary>
        /// Number of list-then-delete passes DeleteFolderInternal makes; it returns after the last
        /// pass even if objects are still listed.
        /// </summary>
        private const int MaxBulkDeleteRetryCount = 3;

        private readonly OpenStackCloudConfiguration _configuration;
        /// <summary>
        /// When true, readers from GetReaderInternal use MountBufferSize instead of ReadBufferSize.
        /// </summary>
        private readonly bool _useMountBufferForReadStream;
        /// <summary>
        /// Both clients are created in Initialize and shared by every operation; the files client
        /// receives the identity client for authentication.
        /// </summary>
        private CloudIdentityProvider _identityProvider;
        private CloudFilesProvider _filesProvider;

        #endregion

        /// <summary>
        /// Copies all four credential fields into a CloudIdentity, then builds the service clients
        /// with the credentials' auth endpoint and default region.
        /// </summary>
        public OpenStackCloudProvider( OpenStackCredentials credentials, OpenStackCloudConfiguration configuration, bool useMountBufferForReadStream)
            : this(configuration, useMountBufferForReadStream)
        {
            var identity =
                new CloudIdentity
                {
                    Username = credentials.UserName,
                    APIKey = credentials.APIKey,
                    Password = credentials.Password,
                    TenantId = credentials.TenantId
                };

            Initialize(identity, credentials.AuthUri, credentials.DefaultRegion);
        }

        /// <summary>
        /// Stores configuration only; the service clients stay null until Initialize runs, so this
        /// constructor is only chained from the public one.
        /// </summary>
        private OpenStackCloudProvider( OpenStackCloudConfiguration configuration, bool useMountBufferForReadStream)
        {
            _configuration = configuration;
            _useMountBufferForReadStream = useMountBufferForReadStream;
        }

        public override long MaxFileSizeMB
        {
			get { return _configuration.MaxFileSizeMB; }
        }

        /// <summary>
        /// Reports that this store cannot append to an existing object.
        /// </summary>
        protected override bool IsAppendUploadSupported
        {
            get { return false; }
        }

        /// <summary>
        /// Lists every container and compares names with ==, which is exact and case-sensitive.
        /// </summary>
        public override bool IsContainerExists(string containerName)
        {
            return
                _filesProvider.ListContainers()
                    .SingleOrDefault(x => x.Name == containerName) != null;
        }

        /// <summary>
        /// Sums the byte sizes of every object listed under the normalized folder prefix; an empty
        /// or unknown folder yields 0.
        /// </summary>
        public override long GetFolderSize(string containerName, string path)
        {
            var normalizedPath = CloudProviderRoutines.GetNormalizedCloudFolderPath(path);
            return
                _filesProvider.ListObjects(containerName, path: normalizedPath)
                .Sum(x => x.Bytes);
        }

        /// <summary>
        /// Checks the container first so a missing container gives false; otherwise the result is
        /// true if any listed object name starts with the normalized prefix, compared ordinally.
        /// </summary>
        public override bool IsFolderExists(string containerName, string path)
        {
            if (!IsContainerExists(containerName))
            {
                return false;
            }

            var normalizedPath = CloudProviderRoutines.GetNormalizedCloudFolderPath(path);
            return
                _filesProvider.ListObjects(containerName, path: normalizedPath)
                .Any(x => x.Name.StartsWith(normalizedPath, StringComparison.Ordinal));
        }

        public override void CopyFile(string sourceContainer, string sourcePath, string targetContainer, string targetPath)
        {
            _filesProvider.CopyObject(sourceContainer, sourcePath, targetContainer, targetPath);
        }

        /// <summary>
        /// Downloads the whole object in one call; ProgressCalculator turns the library's running
        /// byte total into per-call increments.
        /// </summary>
        protected override void DownloadFileInternal(string containerName, string sourcePath, Stream outputStream, FileLoadOption fileLoadOption, CancellationToken token, Action<ulong> progressCallback)
        {
            var progressCalculator = new ProgressCalculator(progressCallback);
            _filesProvider.GetObject(containerName, sourcePath, outputStream, progress: progressCalculator.Calc);
        }

        /// <summary>
        /// Uploads the stream as one object, reporting progress through ProgressCalculator the same
        /// way as downloads.
        /// </summary>
        protected override void UploadFileInternal(string containerName, Stream inputStream, string targetPath, FileLoadOption fileLoadOption, CancellationToken token, Action<ulong> progressCallback)
        {
            var progressCalculator = new ProgressCalculator(progressCallback);
            _filesProvider.CreateObject(containerName, inputStream, targetPath, progress: progressCalculator.Calc);
        }

        /// <summary>
        /// Reads the object's Content-Length header without downloading the body and parses it with
        /// invariant culture; a missing or non-numeric header throws.
        /// </summary>
        protected override long GetFileSizeInternal(string containerName, string path)
        {
            return
                long.Parse(
                _filesProvider.GetObjectHeaders(containerName, path)["Content-Length"],
                CultureInfo.InvariantCulture);
        }

        protected override IEnumerable<string> ListContainersInternal()
        {
            return _filesProvider.ListContainers()
                .Select(x => x.Name);
        }

        /// <summary>
        /// Derives immediate subfolders from object names. For each object the search starts just
        /// after the prefix. If a delimiter follows, the folder is the name up to that delimiter;
        /// otherwise the object counts only when its content type is application/directory. With
        /// prefix "a/" and delimiter '/', "a/b/c.txt" gives "a/b" and "a/d.txt" is skipped. Each
        /// folder is added once.
        /// </summary>
        protected override IEnumerable<string> ListFoldersInternal(string containerName, string path)
        {
            var normalizedPath = CloudProviderRoutines.GetNormalizedCloudFolderPath(path);

            var tmpFinalList = new List<string>();

            int itemsCount = 0;
            string lastObjectName = null;

            do
            {
                // To support large lists, the "get container" operations are chunked, number determined by the MaxObjectsCountPerOperation constant
                // We continue getting data chunks (MaxObjectsCountPerOperation) until the list item we got (itemsCount) is smaller than MaxObjectsCountPerOperation,
                // meaning that we reached the last chunk of data
                var chunkedContainerList = _filesProvider.ListObjects(containerName,limit: null, marker: lastObjectName, path: normalizedPath);
                itemsCount = chunkedContainerList.Count();

                foreach (var item in chunkedContainerList)
                {
                    // Position just past the first occurrence of the prefix, so a delimiter inside
                    // the prefix itself is not taken as a folder boundary.
                    var next_cut_pos = item.Name.IndexOf(normalizedPath, StringComparison.Ordinal) + normalizedPath.Length;
                    var delimiter_index = item.Name.IndexOf(CloudConstants.DelimiterChar, next_cut_pos);
                    var folder = delimiter_index > 0 ? item.Name.Substring(0, delimiter_index) : (item.ContentType.Equals("application/directory") ? item.Name : string.Empty);
                    if ((!string.IsNullOrEmpty(folder)) && (!tmpFinalList.Contains(folder)))
                    {
                        tmpFinalList.Add(folder);
                    }
                }

                // Take name of last item where the chunking stopped
                if (itemsCount == MaxObjectsCountPerOperation)
                {
                    // The last name becomes the marker for the next request, so listing resumes
                    // after it.
                    lastObjectName = chunkedContainerList.Last().Name;
                }
            } while (itemsCount == MaxObjectsCountPerOperation);

            return tmpFinalList;
        }

        /// <summary>
        /// Keeps only objects directly inside the folder, those with no delimiter after the prefix:
        /// with prefix "a/", "a/x.txt" is kept and "a/b/y.txt" dropped. The Where and Select run
        /// when the caller enumerates the result.
        /// </summary>
        protected override IEnumerable<string> ListFilesInternal(string containerName, string path)
        {
            var normalizedPath = CloudProviderRoutines.GetNormalizedCloudFolderPath(path);

            var items = _filesProvider.ListObjects(containerName, path: normalizedPath)
                .Where(cloudItem =>
                {
                    var nextSymbolPos = cloudItem.Name.IndexOf(normalizedPath, StringComparison.Ordinal) + normalizedPath.Length;
                    return !cloudItem.Name.Substring(nextSymbolPos).Contains(CloudConstants.DelimiterChar);
                })
                .Select(item => item.Name);

            return items;
        }

        /// <summary>
        /// Returns false for a missing container; otherwise lists with the path as prefix and
        /// requires an ordinal exact name match, so "a/bc" does not match "a/b".
        /// </summary>
        protected override bool IsFileExistsInternal(string containerName, string path)
        {
            if (!IsContainerExists(containerName))
            {
                return false;
            }

            return _filesProvider.ListObjects(containerName, path: path)
                .SingleOrDefault(x => x.Name.Equals(path)) != null;
        }

        protected override void CreateContainerInternal(string name)
        {
            _filesProvider.CreateContainer(name);
        }

        protected override void DeleteContainerInternal(string name)
        {
            _filesProvider.DeleteContainer(name);
        }

        protected override void DeleteFileInternal(string containerName, string path)
        {
            // Deletes one object addressed by its normalized path.
            _filesProvider.DeleteObject(containerName, CloudProviderRoutines.GetNormalizedCloudPath(path));
        }

        /// <summary>
        /// Deletes every object under the prefix by listing and then bulk deleting. The whole pass
        /// repeats up to MaxBulkDeleteRetryCount times, and returns as soon as a listing comes back
        /// empty, so objects still listed after one pass are tried again.
        /// </summary>
        protected override void DeleteFolderInternal(string containerName, string path)
        {
            var normalizedPath = CloudProviderRoutines.GetNormalizedCloudFolderPath(path);
            for (int i = 0; i < MaxBulkDeleteRetryCount; ++i)
            {
                var items = _filesProvider.ListObjects(containerName, path: normalizedPath)
                    .Select(x => x.Name)
                    .ToArray();

                int itemsCount = items.Length;
                if (itemsCount == 0)
                {
                    return;
                }

                // skipCount and itemsCount walk the name array in chunks: 25,000 names are deleted
                // as 10,000, 10,000 and 5,000.
                int skipCount = 0;
                while (itemsCount > 0)
                {
                    int itemsChunkCount = Math.Min(itemsCount, MaxObjectsCountPerOperation);
                    itemsCount -= itemsChunkCount;

                    var chunkItems = items
                        .Skip(skipCount)
                        .Take(itemsChunkCount);

                    _filesProvider.DeleteObjects(containerName, chunkItems);

                    skipCount += itemsChunkCount;
                }
            }
        }

        protected override Stream GetWriterInternal(string containerName, string path, CancellationToken cancellationToken, Action<ulong> progressCallback)
        {
            // The writer uploads the object as parallel segments; part size, thread count, queue
            // capacity and write chunk size all come from configuration.
            return new OpenstackWriteStream(_filesProvider, containerName, path, _configuration.MaxUploadThreads, _configuration.LargeObjectSegmentSize, 
				_configuration.MaxSegmentBufferCapacity, 
				_configuration.WriteBufferSize, cancellationToken, progressCallback);
        }

        protected override Stream GetReaderInternal(string containerName, string path)
        {
            // The chosen size is passed both to the range-reading stream and to the buffering
            // wrapper around it.
            int bufferSize = _useMountBufferForReadStream ?
                _configuration.MountBufferSize :
                _configuration.ReadBufferSize;

            return
                new HotFix.BufferedStream(
                    new OpenStackReadStream(_filesProvider, containerName, path, _configuration.MaxDownloadThreads, bufferSize),
                    bufferSize);
        }

        protected override void VerifyConnectInternal()
        {
            // Checks connectivity by authenticating the default identity; failures surface as
            // exceptions from the identity client.
            _identityProvider.Authenticate(_identityProvider.DefaultIdentity);
        }

        protected override IEnumerable<string> EnumerateItems(string containerName, string prefix)
        {
            // Lists every object name under the prefix as given, without normalizing it.
            return _filesProvider.ListObjects(containerName, path: prefix)
                .Select(x => x.Name);
        }

        protected override Exception GetProviderException(string message, Exception innerException = null)
        {
            // Provider errors are wrapped in OpenStackCloudProviderException, keeping the inner
            // exception.
            return new OpenStackCloudProviderException(message, innerException);
        }

        private void Initialize(CloudIdentity identity, string authUri = null, string defaultRegion = null)
        {
            // A null authUri is passed on as a null Uri, leaving the endpoint choice to the
            // identity client.
            _identityProvider = new CloudIdentityProvider(identity, authUri != null ? new Uri(authUri) : null);

            var jsonRestServices = new JsonRestServices();
            // Objects larger than the configured segment size reach the library's large-file
            // threshold.
            _filesProvider = new CloudFilesProvider(identity, defaultRegion, _identityProvider, jsonRestServices)
            {
                LargeFileBatchThreshold = _configuration.LargeObjectSegmentSize
            };

            // Timeouts are applied to both clients only when positive; zero or negative configured
            // values leave the clients' own settings.
            if (_configuration.RequestTimeout.TotalMilliseconds > 0)
            {
                _identityProvider.ServerTimeout = _configuration.RequestTimeout;
                _filesProvider.ServerTimeout = _configuration.RequestTimeout;
            }

            if (_configuration.StreamingTimeout.TotalMilliseconds > 0)
            {
                _identityProvider.StreamingTimeout = _configuration.StreamingTimeout;
                _filesProvider.StreamingTimeout = _configuration.StreamingTimeout;
            }
        }

        /// <summary>
        /// Converts the cumulative byte counts the library reports into increments: reports of 100
        /// then 250 produce callbacks of 100 and 150. With a null callback Calc does nothing.
        /// </summary>
        private class ProgressCalculator
        {
            private readonly Action<ulong> _progressCallback;
            private long _written;

            public ProgressCalculator(Action<ulong> progressCallback)
            {
                _progressCallback = progressCallback;
            }

            public void Calc(long x)
            {
                if (_progressCallback != null)
                {
                    _progressCallback((ulong)(x - _written));
                    _written = x;
                }
            }
        }

    }
}
