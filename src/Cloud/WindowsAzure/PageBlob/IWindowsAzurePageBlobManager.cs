/*
 * Declares operations on page blobs in a storage account: listing the blobs at a location as a
 * string-to-string dictionary, deleting, copying or merging named blobs between containers, and
 * downloading one blob into a caller's stream.
 */
using System.Collections.Generic;

namespace Replay.Common.Implementation.Cloud.WindowsAzure.PageBlob
{
    public interface IWindowsAzurePageBlobManager
    {
        IDictionary<string, string> ListBlobs(StorageAccountLocalPath location);

        void DeleteBlobsFrom(string containerName, IEnumerable<string> blobNames);

        void MergeVhdBlobs(string sourceContainerName, string targetContainerName, IEnumerable<string> blobsToMerge);

        void DownloadBlob(string containerName, string blobName, System.IO.Stream outputStream);

        void CopyBlobsBetweenContainers(string sourceContainerName, string targetContainerName, IEnumerable<string> blobsToCopy);
    }
}
