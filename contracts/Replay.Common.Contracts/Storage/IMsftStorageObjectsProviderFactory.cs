namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// Hands out the process's storage management provider.
    /// </summary>
    public interface IMsftStorageObjectsProviderFactory
    {
        IMsftStorageObjectsProvider GetMsftStorageObjectsProvider();
    }
}
