namespace Replay.Common.Contracts.Metadata.Oracle.Enums
{
    /// <summary>
    /// The STATUS of an Oracle redo log member (V$LOGFILE); no status means in use.
    /// </summary>
    public enum OracleLogFileStatus
    {
        InUse,
        Invalid,
        Stale,
        Deleted
    }
}
