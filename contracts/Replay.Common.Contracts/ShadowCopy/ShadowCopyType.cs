namespace Replay.Common.Contracts.ShadowCopy
{
    /// <summary>
    /// The VSS backup type of an application-consistent snapshot: Full truncates the applications'
    /// logs, Copy leaves them; Auto lets the taker choose.
    /// </summary>
    public enum ShadowCopyType
    {
        Auto,
        Copy,
        Full
    }
}
