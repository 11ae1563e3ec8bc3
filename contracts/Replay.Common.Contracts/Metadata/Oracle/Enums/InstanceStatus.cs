namespace Replay.Common.Contracts.Metadata.Oracle.Enums
{
    /// <summary>
    /// The STATUS of an Oracle instance (V$INSTANCE).
    /// </summary>
    public enum InstanceStatus
    {
        Unknown,
        Started,
        Mounted,
        Open,
        OpenMigrate
    }
}
