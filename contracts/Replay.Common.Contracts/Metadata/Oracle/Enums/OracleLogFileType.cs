namespace Replay.Common.Contracts.Metadata.Oracle.Enums
{
    /// <summary>
    /// The TYPE of an Oracle redo log member (V$LOGFILE).
    /// </summary>
    public enum OracleLogFileType
    {
        Online,
        Archived
    }
}
