namespace Replay.Common.Contracts.OfflineRegistry
{
    /// <summary>
    /// Makes a writer of offline registry hives in the format of a Windows version.
    /// </summary>
    public interface IOfflineRegistryWriterFactory
    {
        IOfflineRegistryWriter Create(uint majorSystemVersion, uint minorSystemVersion);
    }
}
