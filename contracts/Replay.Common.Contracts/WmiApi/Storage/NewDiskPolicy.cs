namespace Replay.Common.Contracts.WmiApi.Storage
{
    /// <summary>
    /// MSFT_StorageSetting.NewDiskPolicy numbers (uint16).
    /// </summary>
    public enum NewDiskPolicy : ushort
    {
        Unknown = 0,
        OnlineAll = 1,
        OfflineShared = 2,
        OfflineAll = 3,
        OfflineInternal = 4
    }
}
