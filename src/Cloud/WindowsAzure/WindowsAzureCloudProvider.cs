using Replay.Common.Contracts.Cloud;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Cloud.Metadata;
using Replay.Common.Contracts.Cloud.WindowsAzure;
using Replay.Common.Implementation.HotFix;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.RetryPolicies;

namespace Replay.Common.Implementation.Cloud.WindowsAzure
{
    /// <summary> Represents a cloud provider that works with Windows Azure Blob service. </summary>
    public sealed class WindowsAzureCloudProvider : CloudProvider, IWindowsAzureCloudProvider
    {
        private readonly AzureCloudConfiguration _configuration;
        private readonly CloudBlobClient _blobClient;
        private readonly BlobRequestOptions _blobRequestOptions;
        private readonly bool _useMountBufferForReadStream;

        /// <summary> Initializes a new instance of the <see cref="WindowsAzureCloudProvider"/> class. </summary>
        public WindowsAzureCloudProvider(WindowsAzureCredentials credentials, AzureCloudConfiguration configuration, bool useMountBufferForReadStream)
        {
            _configuration = configuration;
            _useMountBufferForReadStream = useMountBufferForReadStream;
            _blobClient = CloudBlobClientGenerator.Create(credentials.Protocol, credentials.AccountName, credentials.AccountKey, credentials.ServiceEndpoint);

            // A zero or negative timeout leaves the options null, so requests use the client's own
            // defaults. Otherwise the retry count equals the timeout in seconds with one second
            // between tries; for example 30 seconds gives up to 30 retries, all bounded by the
            // same 30 second maximum execution time.
            if (_configuration.RequestTimeout.TotalSeconds > 0)
            {
                _blobRequestOptions = new BlobRequestOptions
                {
                    MaximumExecutionTime = _configuration.RequestTimeout,
                    RetryPolicy = new LinearRetry(TimeSpan.FromSeconds(1), (int)_configuration.RequestTimeout.TotalSeconds)
                };
            }
        }

        /// <summary> Gets the maximum file size in MB supported by the cloud. </summary>
        public override long MaxFileSizeMB => _configuration.MaxFileSizeMB;

        /// <summary> Gets a value indicating whether cloud supports upload options when appending a file. </summary>
        protected override bool IsAppendUploadSupported => true;

        /// <summary> Returns a value indicating whether a container exists. </summary>
        /// <param name="containerName">Name of the container.</param>
        /// <returns> True if a container exists otherwise False.. </returns>
        public override bool IsContainerExists(string containerName)
        {
            return _blobClient.GetContainerReference(containerName).Exists();
        }

        /// <summary> Returns a value indicating whether a folder exists. </summary>
        /// <param name="containerName">Name of the container.</param>
        /// <param name="path">The folder path.</param>
        /// <returns> True if a folder exists otherwise False. </returns>
        public override bool IsFolderExists(string containerName, string path)
        {
            if (!IsContainerExists(containerName))
            {
                return false;
            }
            var normalizedPath = CloudProviderRoutines.GetNormalizedCloudFolderPath(path);
            // A folder exists only while at least one blob carries its prefix, so an empty folder
            // reads as absent.
            return _blobClient.GetContainerReference(containerName).GetDirectoryReference(normalizedPath).ListBlobs().Any();
        }

        /// <summary> Copies one file from one place to another. </summary>
        /// <param name="sourceContainer">Source container name.</param>
        /// <param name="sourcePath">Source path.</param>
        /// <param name="targetContainer">Target container name.</param>
        /// <param name="targetPath">Target path.</param>
        public override void CopyFile(string sourceContainer, string sourcePath, string targetContainer, string targetPath)
        {
            throw new NotImplementedException();
        }

        /// <summary> Returns a total size of the files in the specified folder. </summary>
        /// <param name="containerName">Name of the container.</param>
        /// <param name="path">The folder path.</param>
        /// <returns> The folder size in bytes. </returns>
        public override long GetFolderSize(string containerName, string path)
        {
            var normalizedPath = CloudProviderRoutines.GetNormalizedCloudFolderPath(path);
            var container = _blobClient.GetContainerReference(containerName);
            var directory = container.GetDirectoryReference(normalizedPath);

            // Only blobs directly under the folder are listed, not nested folders, and each needs
            // its own attribute fetch to learn its length, so the fetches run in parallel.
            var items = directory.ListBlobs().OfType<CloudBlockBlob>();
            return items
                .AsParallel()
                .Sum(
                        x =>
                        {
                            x.FetchAttributes();
                            return x.Properties.Length;
                        });
        }

        /// <summary> Copies the file to the stream without determining the file length in advance. </summary>
        /// <param name="containerName">Name of the container.</param>
        /// <param name="sourcePath">Source path.</param>
        /// <param name="outputStream">The output stream.</param>
        /// <param name="fileLoadOption">Determines how the file should be downloaded.</param>
        /// <param name="token">Users token which can be used for cancelling current operation.</param>
        /// <param name="progressCallback">The progress callback.</param>
        protected override void DownloadFileInternal(string containerName, string sourcePath, Stream outputStream, FileLoadOption fileLoadOption, CancellationToken token, Action<ulong> progressCallback)
        {
            // Download resumes from the current output length: bytes already in the stream are
            // treated as the start of the blob and only the rest is fetched. An output already as
            // long as the blob or longer makes the loop do nothing.
            long outputLength = outputStream.Length;

            var blob = _blobClient.GetContainerReference(containerName).GetBlockBlobReference(sourcePath);
            blob.FetchAttributes();

            var blockBlobLength = blob.Properties.Length;

            while (outputLength < blockBlobLength)
            {
                // Cancellation is checked only between ranges, so a range already requested is
                // written out in full before the token takes effect.
                token.ThrowIfCancellationRequested();

                long remainingFileLength = blockBlobLength - outputLength;
                // Each request is capped at ReadBufferSize and the last one takes only the
                // remainder. Example: a 10 MB blob with 4 MB buffer and an empty output gives
                // ranges of 4, 4 and 2 MB.
                long readBufferSize = remainingFileLength > _configuration.ReadBufferSize ? _configuration.ReadBufferSize : remainingFileLength;

                blob.DownloadRangeToStream(outputStream, outputLength, readBufferSize);
                outputLength += readBufferSize;

                // Progress reports the bytes of this range only, not a running total.
                progressCallback?.Invoke((ulong)readBufferSize);
            }
        }

        /// <summary> Transfers data from an input stream to Cloud. </summary>
        /// <param name="containerName">Name of the container.</param>
        /// <param name="inputStream">The input stream.</param>
        /// <param name="targetPath">Target name.</param>
        /// <param name="fileLoadOption">Determines options for uploading data to cloud.</param>
        /// <param name="token">Users token which can be used for cancelling current operation.</param>
        /// <param name="progressCallback">The progress callback.</param>
        protected override void UploadFileInternal(string containerName, Stream inputStream, string targetPath, FileLoadOption fileLoadOption, CancellationToken token, Action<ulong> progressCallback)
        {
            var blob = _blobClient.GetContainerReference(containerName).GetBlockBlobReference(targetPath);
            var blockIds = new List<string>();

            // if need to append, merge with blocks uploaded before
            if (fileLoadOption == FileLoadOption.OpenOrCreateAndAppend)
            {
                // Committed block IDs are kept in their existing order and the new IDs follow
                // them, because PutBlockList defines the blob content as exactly this ordered
                // list; leaving out the old IDs would cut the blob down to the new chunks only.
                var existingBlockIds = blob.DownloadBlockList();
                blockIds.AddRange(existingBlockIds.Select(x => x.Name));

                // move input stream to the end of the file
                blob.FetchAttributes();
                // Resume assumes the input stream holds the whole file from its start: the stream
                // is moved past the bytes the blob already holds, so only the tail is read and put
                // as new blocks. Example: a 12 MB blob and a 20 MB source give 8 MB of new blocks
                // appended after the existing ones.
                inputStream.Seek(blob.Properties.Length, SeekOrigin.Begin);
            }

            // upload chunk by chunk
            var buffer = new byte[_configuration.WriteBufferSize];
            int readBytes;

            do
            {
                token.ThrowIfCancellationRequested();
                readBytes = inputStream.Read(buffer, 0, buffer.Length);
                if (readBytes > 0)
                {
                    // upload data chunk
                    using (var output = new MemoryStream(buffer, 0, readBytes))
                    {
                        var blockId = GenerateBlockId();
                        blob.PutBlock(blockId, output, null);
                        blockIds.Add(blockId);
                    }

                    progressCallback?.Invoke((ulong)readBytes);
                }
            }
            while (readBytes > 0);

            // Nothing is visible until this commit; if the loop stops on cancellation or an error,
            // the put blocks stay uncommitted and the blob keeps its previous content. An empty
            // input still commits the list, so a new empty blob (or the unchanged appended one) is
            // written.
            blob.PutBlockList(blockIds);
        }

        /// <summary> Gets a size of the file. </summary>
        /// <param name="containerName">Name of the container.</param>
        /// <param name="path">Path to the file.</param>
        /// <returns>File length.</returns>
        protected override long GetFileSizeInternal(string containerName, string path)
        {
            var blob = _blobClient.GetContainerReference(containerName).GetBlockBlobReference(path);
            blob.FetchAttributes();
            return blob.Properties.Length;
        }

        /// <summary> Enumerates all containers. </summary>
        /// <returns> Collection of container names. </returns>
        protected override IEnumerable<string> ListContainersInternal()
        {
            return _blobClient.ListContainers().Select(x => x.Name);
        }

        /// <summary> Returns all folders located at the specified location. </summary>
        /// <param name="containerName">Name of the container.</param>
        /// <param name="path">The root folder path.</param>
        /// <returns> All folders located at the specified location. </returns>
        protected override IEnumerable<string> ListFoldersInternal(string containerName, string path)
        {
            var normalizedPath = CloudProviderRoutines.GetNormalizedCloudFolderPath(path);
            var container = _blobClient.GetContainerReference(containerName);
            var directory = container.GetDirectoryReference(normalizedPath);

            var items = directory.ListBlobs().OfType<CloudBlobDirectory>();
            // The set removes duplicate prefixes so each folder is returned once.
            return new HashSet<string>(items.Select(x => x.Prefix));
        }

        /// <summary> Returns all files located at the specified location. </summary>
        /// <param name="containerName">Name of the container.</param>
        /// <param name="path">The root folder path.</param>
        /// <returns> All items located at the specified location. </returns>
        protected override IEnumerable<string> ListFilesInternal(string containerName, string path)
        {
            var normalizedPath = CloudProviderRoutines.GetNormalizedCloudFolderPath(path);
            var container = _blobClient.GetContainerReference(containerName);
            var directory = container.GetDirectoryReference(normalizedPath);

            var items = directory.ListBlobs().OfType<CloudBlockBlob>();
            return items.Select(item => item.Name);
        }

        /// <summary> Creates a container with the specified name. </summary>
        /// <param name="name">Name of the container.</param>
        protected override void CreateContainerInternal(string name)
        {
            _blobClient.GetContainerReference(name).CreateIfNotExists();
        }

        /// <summary> Deletes the container. </summary>
        /// <param name="name">Name of the container.</param>
        protected override void DeleteContainerInternal(string name)
        {
            _blobClient.GetContainerReference(name).DeleteIfExists();
        }

        /// <summary> Deletes the file. </summary>
        /// <param name="containerName">Name of the container.</param>
        /// <param name="path">The path.</param>
        protected override void DeleteFileInternal(string containerName, string path)
        {
            var container = _blobClient.GetContainerReference(containerName);
            container.GetBlockBlobReference(path).DeleteIfExists();
        }

        /// <summary> Deletes the folder including its content. </summary>
        /// <param name="containerName">Name of the container.</param>
        /// <param name="path">The folder path.</param>
        protected override void DeleteFolderInternal(string containerName, string path)
        {
            var normalizedPath = CloudProviderRoutines.GetNormalizedCloudFolderPath(path);
            var container = _blobClient.GetContainerReference(containerName);
            var directory = container.GetDirectoryReference(normalizedPath);

            // The flat listing reaches blobs in every nested level, so the whole subtree is
            // deleted blob by blob; the folder goes away when its last blob does.
            var items = directory.ListBlobs(true).OfType<CloudBlockBlob>();
            items.ForEach(x => x.DeleteIfExists());
        }

        /// <summary> Gets a Stream that can be used to write data to cloud. </summary>
        /// <param name="containerName">Name of the container.</param>
        /// <param name="path">The path.</param>
        /// <param name="cancellationToken">Users token which can be used for cancelling current operation.</param>
        /// <param name="progressCallback">The progress callback.</param>
        protected override Stream GetWriterInternal(string containerName, string path, CancellationToken cancellationToken, Action<ulong> progressCallback)
        {
            var blob = _blobClient.GetContainerReference(containerName).GetBlockBlobReference(path);
            return new AzureWriteStream(blob, _blobRequestOptions, _configuration.MaxUploadThreads, cancellationToken, progressCallback);
        }

        /// <summary> Gets a Stream that can be used to read data from cloud. </summary>
        /// <param name="containerName">Name of the container.</param>
        /// <param name="path">The path.</param>
        protected override Stream GetReaderInternal(string containerName, string path)
        {
            // The mount buffer size is chosen only when the provider was built for mounted
            // reading; otherwise reads buffer by ReadBufferSize.
            var bufferSize = _useMountBufferForReadStream ? _configuration.MountBufferSize : _configuration.ReadBufferSize;
            return new HotFix.BufferedStream(new AzureReadStream(_blobClient, containerName, path, _configuration.MaxDownloadThreads, _blobRequestOptions), bufferSize);
        }

        /// <summary> Checks whether file exists. </summary>
        /// <param name="containerName">The name of the container.</param>
        /// <param name="path">The path to a file.</param>
        /// <returns> True if file exists otherwise false. </returns>
        protected override bool IsFileExistsInternal(string containerName, string path)
        {
            // The container is checked first so a missing container returns false instead of the
            // blob lookup failing.
            if (!IsContainerExists(containerName))
            {
                return false;
            }

            try
            {
                return _blobClient.GetContainerReference(containerName).GetBlobReferenceFromServer(path).Exists();
            }
            catch (Microsoft.WindowsAzure.Storage.StorageException exc)
            {
                // GetBlobReferenceFromServer fails with a 404 for a missing blob rather than
                // returning it, so that status is mapped to false and every other failure is
                // thrown again.
                if (exc.RequestInformation.HttpStatusCode == 404)  // the error in stream download: NotFound
                {
                    return false;
                }

                throw;
            }
        }

        /// <summary> Validates settings and throws an exception in case of problem. </summary>
        protected override void VerifyConnectInternal()
        {
            try
            {
                // Listing every container forces an authenticated round trip; the count is only
                // there to run the enumeration.
                _blobClient.ListContainers().Count();
            }
            catch (Microsoft.WindowsAzure.Storage.StorageException storageException)
            {
                var details = storageException.RequestInformation.ExtendedErrorInformation;
                // The server's extended error text is added to the message only when there is any;
                // otherwise the original exception is thrown again unchanged.
                if (details != null && !string.IsNullOrEmpty(details.ErrorMessage))
                {
                    // adding additional information that identifies inner problem
                    var exceptionMessage = new StringBuilder(storageException.Message);
                    exceptionMessage.AppendLine("ExtendedErrorInformation: " + details.ErrorMessage);

                    if (details.AdditionalDetails.Count > 0)
                    {
                        exceptionMessage.AppendLine("AdditionalDetails:");
                        foreach (var item in details.AdditionalDetails)
                        {
                            exceptionMessage.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0}={1}", item.Key, item.Value));
                        }
                    }

                    throw GetProviderException(exceptionMessage.ToString(), storageException);
                }

                throw;
            }
        }

        /// <summary> Enumerates a set of items (containers, folders, files) located at the specified location.</summary>
        /// <param name="containerName">Name of the container.</param>
        /// <param name="prefix">Path to the folder.</param>
        /// <returns>The enumerator of item search result.</returns>
        protected override IEnumerable<string> EnumerateItems(string containerName, string prefix)
        {
            var container = _blobClient.GetContainerReference(containerName);
            var directory = container.GetDirectoryReference(prefix);

            return directory.ListBlobs().OfType<CloudBlockBlob>().Select(x => x.Name);
        }

        /// <summary> Returns an instance of the provider-specific exception. </summary>
        /// <param name="message"> The message. </param>
        /// <param name="innerException"> The inner Exception. </param>
        protected override Exception GetProviderException(string message, Exception innerException = null)
        {
            return new WindowsAzureCloudProviderException(message, innerException);
        }

        /// <summary>Gets the account metadata.</summary>
        /// <returns>Instance of the <see cref="AccountMetadata"/>.</returns>
        protected override AccountMetadata GetAccountMetadataInternal()
        {
            var isPremiumStorageAccount = IsPremiumStorageAccountType();

            return new AzureAccountMetadata
            {
                IsPremiumStorageAccount = isPremiumStorageAccount
            };
        }

        /// <summary>Indicates whether archive is available for this cloud provider.</summary>
        /// <returns>True if archive is available, otherwise - false.</returns>
        protected override bool IsArchiveAvailableInternal()
        {
            // Archive is offered only for accounts that are not premium.
            return !IsPremiumStorageAccountType();
        }

        /// <summary>Indicates whether the storage account is premium .</summary>
        private bool IsPremiumStorageAccountType()
        {
            // Any exception at all, not only a storage error, is taken to mean a premium account,
            // so a network failure here also reports premium and makes archive unavailable.
            try
            {
                // If Premium Storage, this API call will throw.
                // Interpretation of exception messages is impossible because they can be localized.
                // Thus use the following code which checks whether operation succeeds.
                _blobClient.GetServiceProperties();
            }
            catch
            {
                return true;
            }

            return false;
        }

        /// <summary> Generates a new Base64 encoded block ID. </summary>
        /// <returns> The newly generated block ID. </returns>
        private static string GenerateBlockId()
        {
            // Every block ID of a blob must be Base64 with the same encoded length; a "N"
            // formatted GUID is always 32 characters, so each ID encodes to the same length and
            // stays unique across resumed uploads.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture)));
        }
    }
}
