using System.ComponentModel;

namespace Replay.Common.Contracts.Metadata.Storage.StorageSpaces
{
    /// <summary>
    /// Storage Spaces HealthStatus numbers; a value that cannot be read is Unknown.
    /// </summary>
    [DefaultValue(Unknown)]
    public enum HealthStatus : ushort
    {
        Healthy = 0,
        Warning = 1,
        Unhealthy = 2,
        Unknown = 5
    }
}
