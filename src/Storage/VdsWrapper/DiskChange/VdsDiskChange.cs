namespace Replay.Common.Implementation.Storage.VdsWrapper.DiskChange
{
    using System;

    /// <summary>
    /// One step that brings a disk to the layout a restore wants. Run carries it out once; Status
    /// and Error tell how it went.
    /// </summary>
    public abstract class VdsDiskChange
    {
        protected VdsDiskChange(IDiskMetadataVds disk, StorageServiceVds storageService)
        {
            Disk = disk;
            StorageService = storageService;
            Status = DiskChangeStatus.NotStarted;
        }

        public IDiskMetadataVds Disk { get; private set; }

        public StorageServiceVds StorageService { get; private set; }

        public string Description { get; protected set; }

        public DiskChangeStatus Status { get; private set; }

        public Exception Error { get; private set; }

        public void Run()
        {
            if (Status != DiskChangeStatus.NotStarted)
            {
                throw new InvalidOperationException(Description);
            }

            Status = DiskChangeStatus.Running;
            try
            {
                RunInternal();
                Status = DiskChangeStatus.Done;
            }
            catch (Exception e)
            {
                Error = e;
                Status = DiskChangeStatus.Error;
                throw;
            }
        }

        public override string ToString()
        {
            return Description;
        }

        protected abstract void RunInternal();
    }
}
