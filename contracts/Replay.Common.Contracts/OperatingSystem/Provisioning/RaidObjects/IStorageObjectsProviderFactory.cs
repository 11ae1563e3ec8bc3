using Replay.Common.Contracts.Storage;

namespace Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects
{
    /// <summary>
    /// Hands out the process's RAID controller provider and its Windows storage management
    /// provider.
    /// </summary>
    public interface IStorageObjectsProviderFactory
    {
        IStorageObjectsProvider GetStorageObjectsProvider();

        IMsftStorageObjectsProvider GetMsftStorageObjectsProvider();
    }
}
