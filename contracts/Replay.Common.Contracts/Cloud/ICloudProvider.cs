using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Replay.Common.Contracts.Cloud.Metadata;

namespace Replay.Common.Contracts.Cloud
{
    /// <summary>
    /// One cloud storage account: containers (buckets) holding objects whose names use
    /// <see cref="CloudConstants.Delimiter"/> for folders. Failures come as the provider's own
    /// <see cref="CloudProviderException"/>; a cancelled operation throws OperationCanceledException.
    /// </summary>
    public interface ICloudProvider : IDisposable
    {
        /// <summary>
        /// The largest object the provider accepts, in MB.
        /// </summary>
        long MaxFileSizeMB { get; }

        IEnumerable<string> ListContainers();

        IEnumerable<string> ListFolders(string containerName, string path);

        IEnumerable<string> ListFiles(string containerName, string path);

        bool IsContainerExists(string containerName);

        bool IsFolderExists(string containerName, string path);

        bool IsFileExists(string containerName, string path);

        long GetFileSize(string containerName, string path);

        long GetFolderSize(string containerName, string path);

        void CreateContainer(string name);

        void DeleteContainer(string name);

        void DeleteFile(string containerName, string path);

        void DeleteFolder(string containerName, string path);

        void CopyFile(string sourceContainer, string sourcePath, string targetContainer, string targetPath);

        /// <summary>
        /// A stream that writes the object at <paramref name="path"/>; the upload completes when
        /// the stream is disposed.
        /// </summary>
        Stream GetWriter(string containerName, string path, CancellationToken cancellationToken, Action<ulong> progressCallback);

        /// <summary>
        /// A stream that reads the object at <paramref name="path"/>.
        /// </summary>
        Stream GetReader(string containerName, string path, CancellationToken cancellationToken);

        /// <summary>
        /// Checks the credentials and the connection; throws when they do not work.
        /// </summary>
        void VerifyConnect();

        AccountMetadata GetAccountMetadata();

        bool IsArchiveAvailable();
    }
}
