using System;
using System.IO;

namespace Replay.Common.Contracts.FileTransferring
{
    /// <summary>
    /// The serving side of a chunked file transfer.
    /// </summary>
    public interface IFileDownloadTarget
    {
        FileTransmitResponse StartNewFileTransmitSession(FileTransmitRequest fileTransmitRequest);

        Stream ContinueTransmitFile(Guid fileTransmitSessionId, uint bytesToRead);

        void EndTransmitFile(Guid fileTransmitSessionId);

        void CancelTransmitFile(Guid fileTransmitSessionId);
    }
}
