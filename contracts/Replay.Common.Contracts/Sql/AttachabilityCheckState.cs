namespace Replay.Common.Contracts.Sql
{
    /// <summary>
    /// Progress of an attachability check, of one instance or of one database.
    /// </summary>
    public enum AttachabilityCheckState
    {
        NotStarted,
        Running,
        Finished
    }
}
