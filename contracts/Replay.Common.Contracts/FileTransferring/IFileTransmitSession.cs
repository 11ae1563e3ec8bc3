using System;
using System.IO;

namespace Replay.Common.Contracts.FileTransferring
{
    /// <summary>
    /// One file being served in sequential chunks.
    /// </summary>
    public interface IFileTransmitSession : IDisposable
    {
        Guid Id { get; }

        ulong FileSize { get; }

        string MD5Hash { get; }

        /// <summary>
        /// UTC time of the last request; an idle session is expired by its target.
        /// </summary>
        DateTime LastActivity { get; }

        /// <summary>
        /// The next bytesToRead bytes of the file, as a stream the caller disposes.
        /// </summary>
        Stream ContinueTransmitFile(uint bytesToRead);
    }
}
