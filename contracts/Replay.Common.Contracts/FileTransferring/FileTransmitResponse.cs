namespace Replay.Common.Contracts.FileTransferring
{
    /// <summary>
    /// What a download target tells the puller about a newly started session.
    /// </summary>
    public class FileTransmitResponse
    {
        public ulong FileSize { get; set; }

        public string FileTransmitSessionId { get; set; }

        /// <summary>
        /// Hex MD5 digest of the whole file.
        /// </summary>
        public string MD5Hash { get; set; }
    }
}
