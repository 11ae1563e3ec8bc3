namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// Cached summaries of the disks the storage management API reports.
    /// </summary>
    public interface IMsftStorageMetadataService
    {
        MsftDiskSummaryCollection GetMsftDisksSummary();

        void ForceMsftDisksUpdate();
    }
}
