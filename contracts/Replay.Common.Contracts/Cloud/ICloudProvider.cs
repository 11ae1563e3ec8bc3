using System;
using System.IO;
using System.Threading;

namespace Replay.Common.Contracts.Cloud
{
    /// <summary>
    /// Streams to and from objects (blobs) in a cloud storage container.
    /// </summary>
    public interface ICloudProvider
    {
        /// <summary>
        /// A stream that writes the object at <paramref name="path"/>; the upload completes when
        /// the stream is disposed.
        /// </summary>
        Stream GetWriter(string containerName, string path, CancellationToken cancellationToken, Action<ulong> progressCallback);

        /// <summary>
        /// A stream that reads the object at <paramref name="path"/>.
        /// </summary>
        Stream GetReader(string containerName, string path, CancellationToken cancellationToken);
    }
}
