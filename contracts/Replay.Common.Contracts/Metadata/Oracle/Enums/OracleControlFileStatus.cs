namespace Replay.Common.Contracts.Metadata.Oracle.Enums
{
    /// <summary>
    /// Whether an Oracle control file is usable (V$CONTROLFILE STATUS is null when it is).
    /// </summary>
    public enum OracleControlFileStatus
    {
        Valid,
        Invalid
    }
}
