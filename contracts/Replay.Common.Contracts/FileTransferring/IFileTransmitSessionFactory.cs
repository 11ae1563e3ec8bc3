namespace Replay.Common.Contracts.FileTransferring
{
    /// <summary>
    /// Opens a ready-to-read session for a requested file.
    /// </summary>
    public interface IFileTransmitSessionFactory
    {
        IFileTransmitSession Create(FileTransmitRequest fileTransmitRequest);
    }
}
