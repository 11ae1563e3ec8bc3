using System;

namespace Replay.Common.Contracts.DownloadManager
{
    /// <summary>
    /// The remote source of a download.
    /// </summary>
    public interface IDownloadProvider
    {
        Uri DownloadUri { get; }

        long GetRemoteFileSize();
    }
}
