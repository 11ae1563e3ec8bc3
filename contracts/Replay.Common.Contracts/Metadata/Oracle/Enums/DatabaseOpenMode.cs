namespace Replay.Common.Contracts.Metadata.Oracle.Enums
{
    /// <summary>
    /// The OPEN_MODE of an Oracle database or pluggable database.
    /// </summary>
    public enum DatabaseOpenMode
    {
        Unknown,
        Mounted,
        ReadWrite,
        ReadOnly,
        Migrate
    }
}
