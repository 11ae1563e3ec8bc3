using System;

namespace Replay.Common.Contracts.DownloadManager
{
    /// <summary>
    /// Raised by a downloader as its download advances.
    /// </summary>
    public class ProgressChangedEventArgs : EventArgs
    {
    }
}
