namespace Replay.Common.Contracts.WmiApi.Environment
{
    /// <summary>
    /// An MSFT_SmbShare row: its local path and availability type.
    /// </summary>
    public class SharedFolderWmiInfo
    {
        public uint AvailabilityType { get; set; }

        public string LocalPath { get; set; }
    }
}
