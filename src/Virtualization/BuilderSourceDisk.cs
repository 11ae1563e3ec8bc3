/*
 * Adds to a worker source disk the bitmap of sectors to copy, the disk handle and a flag to force
 * recreating the disk. Disposal clears the disk reference before base disposal runs.
 */
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Contracts.Storage;
using Replay.Common.Implementation.VolumesAndDisksWorker;

namespace Replay.Common.Implementation.Virtualization
{
    public class BuilderSourceDisk : WorkerSourceDisk
    {
        public IBitmap SectorsToCopy { get; set; }
        public IDisk Disk { get; set; }
        public bool ForceRecreateDisk { get; set; }

        protected override void Dispose(bool disposing)
        {
            // This only drops the reference; the disk object is not disposed here.
            Disk = null;
            base.Dispose(disposing);
        }

    } // BuilderSourceDisk
        
} // namespace
