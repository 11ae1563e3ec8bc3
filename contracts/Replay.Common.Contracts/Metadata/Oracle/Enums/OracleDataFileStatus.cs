namespace Replay.Common.Contracts.Metadata.Oracle.Enums
{
    /// <summary>
    /// The STATUS of an Oracle data file (V$DATAFILE).
    /// </summary>
    public enum OracleDataFileStatus
    {
        Unknown,
        Online,
        System,
        NeedsRecover,
        SystemOffline
    }
}
