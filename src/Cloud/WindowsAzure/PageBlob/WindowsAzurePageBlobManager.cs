using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Replay.Common.Implementation.Virtualization.Vhd;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Common.Implementation.Cloud.WindowsAzure.PageBlob
{
    /// <summary>
    ///   Provides a thread-safe object with all the necessary functionality for working with a WindowsAzure page blobs.
    /// </summary>
    public sealed class WindowsAzurePageBlobManager : IWindowsAzurePageBlobManager
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly CloudBlobClient _blobClient;
        private readonly CancellationToken _cancellationToken;
        private readonly IVhdVirtualDiskMerger _vhdVirtualDiskMerger;

        /// <summary>
        ///   Initializes a new instance of the <see cref="WindowsAzurePageBlobManager" /> class.
        /// </summary>
        /// <param name="blobClient">The blob client.</param>
        /// <param name="vhdVirtualDiskMerger">The VHD virtual disk merger.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public WindowsAzurePageBlobManager(CloudBlobClient blobClient, IVhdVirtualDiskMerger vhdVirtualDiskMerger, CancellationToken cancellationToken)
        {
            _blobClient = blobClient;
            _vhdVirtualDiskMerger = vhdVirtualDiskMerger;
            _cancellationToken = cancellationToken;
        }

        /// <summary>
        ///   Copies all the given blobs between two given containers. The source container must exist (otherwise throws System.InvalidOperationException), the target
        ///   container will be created if it does not exist. The target blobs must not exist in the target container (an exception will be raised otherwise).
        /// </summary>
        /// <param name="sourceContainerName">The source container name.</param>
        /// <param name="targetContainerName">The target container name.</param>
        /// <param name="blobsToCopy">The blobs to copy.</param>
        /// <exception cref="System.InvalidOperationException">If the source container doesn't exist or if at least one of the target blobs exists already.</exception>
        public void CopyBlobsBetweenContainers(string sourceContainerName, string targetContainerName, IEnumerable<string> blobsToCopy)
        {
            var sourceContainer = _blobClient.GetContainerReference(sourceContainerName);

            if (!sourceContainer.Exists())
            {
                throw new InvalidOperationException(SafeFormatter.Format(CloudLocalization.Culture, CloudLocalization.CannotCopyContainerDoesNotExist, sourceContainerName));
            }

            // Bail if we are cancelled
            _cancellationToken.ThrowIfCancellationRequested();

            var targetContainer = GetOrCreateContainer(targetContainerName);
            foreach (string currentBlob in blobsToCopy)
            {
                // Bail if we are cancelled
                _cancellationToken.ThrowIfCancellationRequested();

                var sourceBlob = sourceContainer.GetPageBlobReference(currentBlob);
                if (!sourceBlob.Exists())
                {
                    throw new InvalidOperationException(SafeFormatter.Format(CloudLocalization.Culture, CloudLocalization.CannotCopyBlobDoesNotExist, currentBlob));
                }

                var targetBlob = targetContainer.GetPageBlobReference(currentBlob);
                if (targetBlob.Exists())
                {
                    throw new InvalidOperationException(SafeFormatter.Format(CloudLocalization.Culture, CloudLocalization.CannotCopyTargetAlreadyExists, currentBlob));
                }

                // Source and target both exist, and the target does not already exist. Now START the copy
                // NOTE: It is imperative that we start the copy operations in this class and leave polling to check status to the caller. We do this
                // because we do not want different use cases to have different polling strategies and we have no way of cancelling a copy yet. Therefore
                // it is up to the caller to implement their polling strategy, policy and cancellation.
                _logger.Debug("Copying blob '{0}' from container '{1}' to '{2}'", currentBlob, sourceContainerName, targetContainerName);

                // HACK: Workaround to deal with an issue Azure storage has with zero length page blobs. Explicitly create the page blob prior to
                // copying.
                try
                {
                    // sourceBlob.Properties was filled in by the Exists call above, so Length is
                    // the source's current size.
                    targetBlob.Create(sourceBlob.Properties.Length);
                }
                catch (StorageException exception)
                {
                    throw WindowsAzureStorageExceptionHelper.CreateWindowsAzureStorageException(SafeFormatter.Format(CloudLocalization.Culture, CloudLocalization.WindowsAzureCouldNotCreatePageBlob, currentBlob, targetContainerName), exception);
                }

                // StartCopy only queues a server-side copy and returns. A failure on a later blob
                // leaves the copies already started running.
                targetBlob.StartCopy(sourceBlob);
            }

            _logger.Debug("Copy blobs finished");
        }

        /// <summary>
        ///   Deletes the blobs from the container if they exist already.
        /// </summary>
        /// <param name="containerName">The container name where the blobs live.</param>
        /// <param name="blobNames">The names of the blobs.</param>
        public void DeleteBlobsFrom(string containerName, IEnumerable<string> blobNames)
        {
            // Blobs that are already gone are skipped. An empty list does nothing.
            var container = _blobClient.GetContainerReference(containerName);
            foreach (string blobName in blobNames)
            {
                container.GetPageBlobReference(blobName).DeleteIfExists();
            }
        }

        /// <summary>
        ///   Downloads a given blob to the provided output stream.
        /// </summary>
        /// <param name="containerName">The container name where the blob lives.</param>
        /// <param name="blobName">The name of the blob.</param>
        /// <param name="outputStream">The output stream.</param>
        public void DownloadBlob(string containerName, string blobName, Stream outputStream)
        {
            var container = _blobClient.GetContainerReference(containerName);
            if (!container.Exists())
            {
                throw new InvalidOperationException(SafeFormatter.Format(CloudLocalization.Culture, CloudLocalization.CannotDownloadContainerDoesNotExist, containerName));
            }

            var blob = container.GetPageBlobReference(blobName);
            if (!blob.Exists())
            {
                throw new InvalidOperationException(SafeFormatter.Format(CloudLocalization.Culture, CloudLocalization.CannotDownloadBlobDoesNotExist, blobName));
            }

            long off = 0;
            // Length is valid here because Exists fetched the blob's properties.
            long blobSize = blob.Properties.Length;

            // CloudBlob.DownloadRangeToStream has the same 4MB limit as other operations
            const int blockDownloadSize = 4 * 1024 * 1024;
            // A 10 MiB blob is fetched as 4, 4 and 2 MiB ranges, and a zero-length blob writes
            // nothing. If cancelled between ranges, the output stream holds only the ranges
            // written so far.
            while (off < blobSize)
            {
                // Bail if we are cancelled
                _cancellationToken.ThrowIfCancellationRequested();

                long amountLeft = blobSize - off;
                long len = amountLeft > blockDownloadSize ? blockDownloadSize : amountLeft;
                blob.DownloadRangeToStream(outputStream, off, len);
                off += len;
            }
        }

        /// <summary>
        ///   Lists the blobs in a given container. If the given folder path is not specified or an empty string - will list blobs only in the root of the container.
        ///   The returned dictionary is: BlobName -> BlobUri.
        /// </summary>
        /// <param name="location">The location.</param>
        /// <returns>Enumeration of key value pair (BlobName, BlobUri).</returns>
        public IDictionary<string, string> ListBlobs(StorageAccountLocalPath location)
        {
            // A missing container yields an empty dictionary instead of an exception.
            var emptyDictionary = new Dictionary<string, string>();
            var container = _blobClient.GetContainerReference(location.ContainerName);
            if (!container.Exists())
            {
                return emptyDictionary;
            }

            // If no folder name was provided - list the blobs only from the root of the container. Otherwise list only the blobs in the given container.
            return string.IsNullOrEmpty(location.FolderName)
                       ? container.ListBlobs().OfType<CloudPageBlob>().ToDictionary(b => b.Name, b => b.Uri.AbsoluteUri)
                       : container.GetDirectoryReference(location.FolderName).ListBlobs().OfType<CloudPageBlob>().ToDictionary(b => b.Name, b => b.Uri.AbsoluteUri);
        }

        /// <summary>
        ///   Merges the given VHD dynamique blobs, from a source container to a given target container.
        /// </summary>
        /// <param name="sourceContainerName">The source container name.</param>
        /// <param name="targetContainerName">The target container name.</param>
        /// <param name="blobsToMerge">The blobs to merge.</param>
        /// <exception cref="System.InvalidOperationException">If any of the containers or blobs does not exist.</exception>
        public void MergeVhdBlobs(string sourceContainerName, string targetContainerName, IEnumerable<string> blobsToMerge)
        {
            var sourceContainer = _blobClient.GetContainerReference(sourceContainerName);
            if (!sourceContainer.Exists())
            {
                throw new InvalidOperationException(GetMergeFailedErrorMessage(CloudLocalization.Source, CloudLocalization.Container, sourceContainerName));
            }

            var targetContainer = _blobClient.GetContainerReference(targetContainerName);
            if (!targetContainer.Exists())
            {
                throw new InvalidOperationException(GetMergeFailedErrorMessage(CloudLocalization.Target, CloudLocalization.Container, targetContainerName));
            }

            var tasks = new List<Task>();
            // Each merge starts as soon as its three blobs pass their checks. A failed check on a
            // later name throws while earlier merges are still running.
            foreach (string currentBaseBlobName in blobsToMerge)
            {
                // Bail if we are cancelled
                _cancellationToken.ThrowIfCancellationRequested();

                CloudPageBlob targetBlob = targetContainer.GetPageBlobReference(currentBaseBlobName);
                if (!targetBlob.Exists())
                {
                    throw new InvalidOperationException(GetMergeFailedErrorMessage(CloudLocalization.Target, CloudLocalization.Blob, currentBaseBlobName));
                }

                CloudPageBlob sourceBaseBlob = sourceContainer.GetPageBlobReference(currentBaseBlobName);
                if (!sourceBaseBlob.Exists())
                {
                    throw new InvalidOperationException(GetMergeFailedErrorMessage(CloudLocalization.Source, CloudLocalization.Blob, currentBaseBlobName));
                }

                // The last extension is dropped, as the Azure disk names its snapshot: "disk.vhd"
                // becomes "disk-snapshot.vhd", and "a.b.vhd" becomes "a.b-snapshot.vhd".
                string snapshotBlobName = GetVhdSnapshotNameFromBaseName(currentBaseBlobName);
                CloudPageBlob sourceSnapshotBlob = sourceContainer.GetPageBlobReference(snapshotBlobName);
                if (!sourceSnapshotBlob.Exists())
                {
                    throw new InvalidOperationException(GetMergeFailedErrorMessage(CloudLocalization.Source, CloudLocalization.Blob, snapshotBlobName));
                }

                // Each merge runs on its own thread pool task with its own three streams, so blobs
                // are merged concurrently.
                tasks.Add(Task.Factory.StartNew(() => MergeVhdBlobInternal(sourceBaseBlob, sourceSnapshotBlob, targetBlob)));
            }

            try
            {
                Task.WaitAll(tasks.ToArray());
                _logger.Debug("Merge disks finished");
            }
            catch (AggregateException exception)
            {
                // Flatten gathers nested failures into one aggregate, so the caller sees every
                // failed merge. Targets whose merge succeeded are left merged.
                var flattenedException = exception.Flatten();
                _logger.ErrorException(flattenedException, "Failed to merge all or some of the VHD blobs. Deployment state is inconsistent");
                throw flattenedException;
            }
        }

        /// <summary>
        /// Create failures are rethrown as the storage wrapper exception with the container name.
        /// </summary>
        private CloudBlobContainer GetOrCreateContainer(string containerName)
        {
            var container = _blobClient.GetContainerReference(containerName);
            if (!container.Exists())
            {
                _logger.Debug("Creating container '{0}'", containerName);

                try
                {
                    container.Create();
                }
                catch (StorageException exception)
                {
                    throw WindowsAzureStorageExceptionHelper.CreateWindowsAzureStorageException(SafeFormatter.Format(CloudLocalization.Culture, CloudLocalization.WindowsAzureCouldNotCreateContainer, containerName), exception);
                }
            }

            return container;
        }

        private void MergeVhdBlobInternal(CloudPageBlob baseDiskBlob, CloudPageBlob snapshotDiskBlob, CloudPageBlob targetBlob)
        {
            _logger.Debug(
                "Merging source blobs '{0}' and '{1}' from container '{2}' to target blob '{0}' in container '{3}'",
                baseDiskBlob.Name,
                snapshotDiskBlob.Name,
                baseDiskBlob.Container.Name,
                targetBlob.Container.Name);

            // All three blobs were checked to exist, so these constructors open them rather than
            // create them. Disposing each stream trims its blob to that stream's Length, target
            // first.
            using (var snapshotDiskStream = new WindowsAzureCloudPageBlobStream(snapshotDiskBlob))
            {
                using (var baseDiskStream = new WindowsAzureCloudPageBlobStream(baseDiskBlob))
                {
                    using (var targetDiskStream = new WindowsAzureCloudPageBlobStream(targetBlob))
                    {
                        // The token is handed to the merger, so cancellation can stop a merge
                        // partway and leave the target partly written.
                        _vhdVirtualDiskMerger.MergeSnapshotIntoBaseDisk(snapshotDiskStream, baseDiskStream, targetDiskStream, _cancellationToken);
                    }
                }
            }

            _logger.Debug("Merging of target blob '{0}' in container '{1}' finished", targetBlob.Name, targetBlob.Container.Name);
        }

        private static string GetVhdSnapshotNameFromBaseName(string baseDiskName)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0}{1}{2}",
                Path.ChangeExtension(baseDiskName, null),
                "-snapshot",
                ".vhd");
        }

        private static string GetMergeFailedErrorMessage(string type, string destination, string name)
        {
            return SafeFormatter.Format(CloudLocalization.Culture, CloudLocalization.CannotMergeBlobs, type, destination, name);
        }
    }
}
