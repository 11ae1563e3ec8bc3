namespace Replay.Common.Contracts.Metadata.Oracle.Enums
{
    /// <summary>
    /// The LOG_MODE of an Oracle database (V$DATABASE).
    /// </summary>
    public enum LogMode
    {
        NoArchiveLog,
        ArchiveLog,
        Manual
    }
}
