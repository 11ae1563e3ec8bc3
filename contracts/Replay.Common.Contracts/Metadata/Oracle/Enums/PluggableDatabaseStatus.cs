namespace Replay.Common.Contracts.Metadata.Oracle.Enums
{
    /// <summary>
    /// The STATUS of a pluggable database (DBA_PDBS).
    /// </summary>
    public enum PluggableDatabaseStatus
    {
        Unknown,
        New,
        Normal,
        Unplugged,
        NeedsUpgrade,
        Converting,
        Unusable
    }
}
