using System;

namespace Replay.Common.Contracts.DownloadManager
{
    /// <summary>
    /// Raised by a downloader when its download ends.
    /// </summary>
    public class DownloadCompletedEventArgs : EventArgs
    {
    }
}
