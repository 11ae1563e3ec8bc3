namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// A volume as MSFT_Volume describes it, and the actions on it.
    /// </summary>
    public interface IMsftVolume : IMsftObject
    {
        IMsftPartition Partition { get; }
        long SizeRemaining { get; }
        long Size { get; }
        VolumeDriveType VolumeDriveType { get; }
        string ObjectId { get; }
        string FileSystemLabel { get; }

        /// <summary>
        /// The volume GUID path (\\?\Volume{...}\).
        /// </summary>
        string VolumeGuidName { get; }

        void Format(string label);

        void Format(string label, string fileSystem);

        MsftVolumeSummary GetVolumeSummary();
    }
}
