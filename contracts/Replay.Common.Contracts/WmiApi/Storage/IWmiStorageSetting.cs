namespace Replay.Common.Contracts.WmiApi.Storage
{
    /// <summary>
    /// The host's MSFT_StorageSetting.
    /// </summary>
    public interface IWmiStorageSetting
    {
        NewDiskPolicy GetNewDiskPolicy();

        void SetNewDiskPolicy(NewDiskPolicy newDiskPolicy);
    }
}
