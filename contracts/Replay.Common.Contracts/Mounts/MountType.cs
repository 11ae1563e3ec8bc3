namespace Replay.Common.Contracts.Mounts
{
    /// <summary>
    /// How a recovery point is mounted.
    /// </summary>
    public enum MountType
    {
        ReadOnly = 0,
        Writable = 1,
    }
}
