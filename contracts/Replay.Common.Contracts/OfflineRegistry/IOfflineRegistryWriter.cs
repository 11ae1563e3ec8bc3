namespace Replay.Common.Contracts.OfflineRegistry
{
    /// <summary>
    /// Writes an object graph into a registry hive file of a system that is not running.
    /// </summary>
    public interface IOfflineRegistryWriter
    {
        /// <summary>
        /// Writes <paramref name="instance"/> as <paramref name="objectName"/> under
        /// <paramref name="registryKeyPath"/> of the hive file at <paramref name="hiveFilePath"/>.
        /// </summary>
        void WriteObject(string hiveFilePath, string registryKeyPath, string objectName, object instance);
    }
}
