namespace Replay.Common.Contracts.WmiApi.BootConfiguration
{
    /// <summary>
    /// Opens or creates Boot Configuration Data stores.
    /// </summary>
    public interface IBootConfigurationService
    {
        IBcdStore OpenSystemStore();

        IBcdStore OpenStore(string bcdFileLocation);

        IBcdStore CreateStore(string bcdFileLocation, bool removeStoreIfExists);
    }
}
