namespace Replay.Common.Contracts.OfflineRegistry
{
    /// <summary>
    /// Creates a hive writer for the Windows version (major.minor) whose hive format it writes.
    /// </summary>
    public interface IOfflineRegistryWriterFactory
    {
        IOfflineRegistryWriter Create(uint majorSystemVersion, uint minorSystemVersion);
    }
}
