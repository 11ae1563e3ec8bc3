using System;
using System.Threading.Tasks;
using Replay.Common.Contracts.Storage;

namespace Replay.Common.Implementation.VolumesAndDisksWorker
{
    /// <summary>
    /// A source disk of a worker: its metadata and the completion source of its own task.
    /// </summary>
    public class WorkerSourceDisk : IDisposable
    {
        public IDiskMetadata Metadata { get; set; }

        public TaskCompletionSource<object> WorkerTaskCompletionSource { get; set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
