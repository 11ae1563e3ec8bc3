using System;
using System.Threading.Tasks;

namespace Replay.Common.Contracts.DownloadManager
{
    /// <summary>
    /// A download that can be started, paused and resumed, and reports its progress by events.
    /// </summary>
    public interface IDownloader
    {
        event EventHandler DownloadStarted;

        event EventHandler<DownloadCompletedEventArgs> DownloadCompleted;

        event EventHandler<ProgressChangedEventArgs> DownloadProgressChanged;

        Uri DownloadUri { get; }

        long DownloadFileSize { get; }

        string Start();

        Task<string> StartTask();

        void Pause();

        void Resume();
    }
}
