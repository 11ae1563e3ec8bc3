/*
 * Adds to a worker source volume the bitmap of blocks to copy and the volume handle. Disposal
 * clears the volume reference before the base disposal runs.
 */
using Replay.Common.Contracts.Storage;
using Replay.Common.Implementation.VolumesAndDisksWorker;
using Replay.Common.Containers.Contracts.Collections;

namespace Replay.Common.Implementation.Virtualization
{
    public class BuilderSourceVolume : WorkerSourceVolume
    {
        public IBitmap BlocksToCopy { get; set; }
        public IVolume Volume { get; set; }

        protected override void Dispose(bool disposing)
        {
            Volume = null;
            base.Dispose(disposing);
        }

    } // BuilderSourceVolume
        

} // namespace
