/*
 * Gives cloud storage providers one shell: each public operation passes a lambda over its abstract
 * *Internal counterpart to Execute, which logs a failure and rethrows it as the provider's
 * exception, naming the operation and the container-and-path target. Transfers check their
 * cancellation token first and adjust the output stream or load option before the subclass runs.
 * The existence checks, folder size and copy stay abstract on the public surface, so they reach
 * the subclass without this wrapping. Disposal follows the Dispose(bool) pattern with an empty
 * base that subclasses extend.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Contracts.Cloud.Metadata;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Common.Implementation.Cloud
{
    /// <summary>
    /// The frame of every cloud storage provider: the public operations call the provider's
    /// *Internal members and turn their failures into the provider's own exception; a
    /// cancellation and a provider exception pass through as they are. Listings are read in
    /// full inside the call, so a failure while listing is turned too.
    /// </summary>
    public abstract class CloudProvider : ICloudProvider
    {
        /// <summary>
        /// Static, so one logger serves every provider subclass; Execute writes each failure it
        /// turns to it at debug level before throwing.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public abstract long MaxFileSizeMB { get; }

        /// <summary>
        /// Whether an upload can append to an object already in the cloud; where it can't, an
        /// append upload writes the object anew.
        /// </summary>
        protected abstract bool IsAppendUploadSupported { get; }

        /// <summary>
        /// These public members are implemented directly by each subclass and do not go through
        /// Execute, so their failures reach the caller as the subclass throws them.
        /// </summary>
        public abstract bool IsContainerExists(string containerName);

        public abstract bool IsFolderExists(string containerName, string path);

        public abstract long GetFolderSize(string containerName, string path);

        public abstract void CopyFile(string sourceContainer, string sourcePath, string targetContainer, string targetPath);

        public IEnumerable<string> ListContainers()
        {
            // Listing containers names no container, so the target in a failure message is empty;
            // the caller gets a list built inside the call rather than the provider's own
            // enumerable.
            return Execute(() => ListContainersInternal().ToList(), "ListContainers", string.Empty);
        }

        public IEnumerable<string> ListFolders(string containerName, string path)
        {
            return Execute(() => ListFoldersInternal(containerName, path).ToList(), "ListFolders", containerName, path);
        }

        public IEnumerable<string> ListFiles(string containerName, string path)
        {
            return Execute(() => ListFilesInternal(containerName, path).ToList(), "ListFiles", containerName, path);
        }

        public bool IsFileExists(string containerName, string path)
        {
            return Execute(() => IsFileExistsInternal(containerName, path), "IsFileExists", containerName, path);
        }

        public long GetFileSize(string containerName, string path)
        {
            return Execute(() => GetFileSizeInternal(containerName, path), "GetFileSize", containerName, path);
        }

        public void CreateContainer(string name)
        {
            Execute(() => CreateContainerInternal(name), "CreateContainer", name);
        }

        public void DeleteContainer(string name)
        {
            Execute(() => DeleteContainerInternal(name), "DeleteContainer", name);
        }

        public void DeleteFile(string containerName, string path)
        {
            Execute(() => DeleteFileInternal(containerName, path), "DeleteFile", containerName, path);
        }

        public void DeleteFolder(string containerName, string path)
        {
            Execute(() => DeleteFolderInternal(containerName, path), "DeleteFolder", containerName, path);
        }

        public void DownloadFile(string containerName, string sourcePath, Stream outputStream, FileLoadOption fileLoadOption, CancellationToken token, Action<ulong> progressCallback)
        {
            Execute(() =>
            {
                // Checked inside Execute, so the OperationCanceledException reaches the caller
                // unwrapped, and nothing is cleared or written when the token is already
                // cancelled.
                token.ThrowIfCancellationRequested();
                // A new download starts from an empty output; an appending one keeps what the
                // output holds and the provider fetches the rest.
                if (fileLoadOption != FileLoadOption.OpenOrCreateAndAppend && outputStream.CanSeek)
                {
                    // Only a seekable output can be cut: with Create, a MemoryStream holding 100
                    // bytes is set to length 0 before the download writes, while a non-seekable
                    // output keeps what it holds.
                    outputStream.SetLength(0);
                }

                DownloadFileInternal(containerName, sourcePath, outputStream, fileLoadOption, token, progressCallback);
            }, "DownloadFile", containerName, sourcePath);
        }

        public void UploadFile(string containerName, Stream inputStream, string targetPath, FileLoadOption fileLoadOption, CancellationToken token, Action<ulong> progressCallback)
        {
            Execute(() =>
            {
                token.ThrowIfCancellationRequested();
                // Example: on a provider whose IsAppendUploadSupported is false,
                // OpenOrCreateAndAppend becomes Create and the whole input stream is written as a
                // new object; where appends are supported, the option passes on as given.
                var option = fileLoadOption == FileLoadOption.OpenOrCreateAndAppend && !IsAppendUploadSupported
                    ? FileLoadOption.Create
                    : fileLoadOption;
                UploadFileInternal(containerName, inputStream, targetPath, option, token, progressCallback);
            }, "UploadFile", containerName, targetPath);
        }

        public Stream GetWriter(string containerName, string path, CancellationToken cancellationToken, Action<ulong> progressCallback = null)
        {
            // Only opening the writer is wrapped; errors raised later while writing to the
            // returned stream are not turned by Execute.
            return Execute(() => GetWriterInternal(containerName, path, cancellationToken, progressCallback), "GetWriter", containerName, path);
        }

        public Stream GetReader(string containerName, string path, CancellationToken cancellationToken)
        {
            // Checked before Execute and not passed on, since GetReaderInternal takes no token, so
            // cancellation is seen only here, before the reader is opened.
            cancellationToken.ThrowIfCancellationRequested();
            return Execute(() => GetReaderInternal(containerName, path), "GetReader", containerName, path);
        }

        public void VerifyConnect()
        {
            // The connection check, account metadata and archive availability name no container,
            // so their failure target is empty.
            Execute(VerifyConnectInternal, "VerifyConnect", string.Empty);
        }

        public AccountMetadata GetAccountMetadata()
        {
            return Execute(GetAccountMetadataInternal, "GetAccountMetadata", string.Empty);
        }

        public bool IsArchiveAvailable()
        {
            return Execute(IsArchiveAvailableInternal, "IsArchiveAvailable", string.Empty);
        }

        public void Dispose()
        {
            Dispose(true);
            // Subclasses put their cleanup in an override of Dispose(bool); this public method
            // calls it with true.
            GC.SuppressFinalize(this);
        }

        protected abstract void DownloadFileInternal(string containerName, string sourcePath, Stream outputStream, FileLoadOption fileLoadOption, CancellationToken token, Action<ulong> progressCallback);

        protected abstract void UploadFileInternal(string containerName, Stream inputStream, string targetPath, FileLoadOption fileLoadOption, CancellationToken token, Action<ulong> progressCallback);

        protected abstract long GetFileSizeInternal(string containerName, string path);

        protected abstract IEnumerable<string> ListContainersInternal();

        protected abstract IEnumerable<string> ListFoldersInternal(string containerName, string path);

        protected abstract IEnumerable<string> ListFilesInternal(string containerName, string path);

        protected abstract bool IsFileExistsInternal(string containerName, string path);

        protected abstract void CreateContainerInternal(string name);

        protected abstract void DeleteContainerInternal(string name);

        protected abstract void DeleteFileInternal(string containerName, string path);

        protected abstract void DeleteFolderInternal(string containerName, string path);

        protected abstract Stream GetWriterInternal(string containerName, string path, CancellationToken cancellationToken, Action<ulong> progressCallback);

        protected abstract Stream GetReaderInternal(string containerName, string path);

        protected abstract void VerifyConnectInternal();

        /// <summary>
        /// The names of the objects whose names start with <paramref name="prefix"/>.
        /// </summary>
        protected abstract IEnumerable<string> EnumerateItems(string containerName, string prefix);

        /// <summary>
        /// Builds the subclass's exception from the localized message Execute formats, with the
        /// original failure as innerException.
        /// </summary>
        protected abstract Exception GetProviderException(string message, Exception innerException = null);

        protected virtual AccountMetadata GetAccountMetadataInternal()
        {
            // Default for providers without account metadata: an empty AccountMetadata rather than
            // null.
            return new AccountMetadata();
        }

        protected virtual bool IsArchiveAvailableInternal()
        {
            // Unless a subclass overrides it, archive storage is reported as available.
            return true;
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        private void Execute(Action action, string operation, string containerName, string path = null)
        {
            // Wraps the action in a function returning a discarded true, so void operations share
            // the one catch of Execute<T>.
            Execute(() =>
            {
                action();
                return true;
            }, operation, containerName, path);
        }

        private T Execute<T>(Func<T> action, string operation, string containerName, string path = null)
        {
            // The filter leaves OperationCanceledException, with subclasses such as
            // TaskCanceledException, and CloudProviderException uncaught, so cancellation and
            // provider exceptions are neither logged nor wrapped again.
            try
            {
                return action();
            }
            catch (Exception e) when (!(e is OperationCanceledException) && !(e is CloudProviderException))
            {
                // Example: container "backups" with path "daily" gives "backups", then
                // CloudConstants.Delimiter, then "daily"; with a null or empty path, as for
                // container-level calls, the target is the container name alone.
                var target = string.IsNullOrEmpty(path) ? containerName : containerName + CloudConstants.Delimiter + path;
                _logger.DebugException(e, "Cloud operation {0} failed for '{1}'.", operation, target);
                // The message is built in the cloud localization culture from the operation name,
                // the target and the original message.
                throw GetProviderException(SafeFormatter.Format(CloudLocalization.Culture, CloudLocalization.CloudOperationFailed, operation, target, e.Message), e);
            }
        }
    }
}
