namespace Replay.Common.Contracts.FileTransferring
{
    /// <summary>
    /// Asks a download target to serve one file.
    /// </summary>
    public class FileTransmitRequest
    {
        /// <summary>
        /// Path of the file on the serving side.
        /// </summary>
        public string FileName { get; set; }
    }
}
