using System.Threading;
using System.Threading.Tasks;

namespace Replay.Common.Contracts.FileTransferring
{
    /// <summary>
    /// Pulls a file from a download target into a local path.
    /// </summary>
    public interface IFileDownloader
    {
        Task StartDownloadFile(FileTransmitRequest fileTransmitRequest, string filePath, CancellationToken cancellationToken, ProgressCallback progressCallback);
    }
}
