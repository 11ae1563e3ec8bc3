namespace Replay.Common.Contracts.OfflineRegistry
{
    /// <summary>
    /// Writes an object's data members as values of a key in a registry hive file.
    /// </summary>
    public interface IOfflineRegistryWriter
    {
        void WriteObject(string hiveFilePath, string registryKeyPath, string objectName, object instance);
    }
}
