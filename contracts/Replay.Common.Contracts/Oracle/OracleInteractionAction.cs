namespace Replay.Common.Contracts.Oracle
{
    /// <summary>
    /// What a service operation on an Oracle service ended with.
    /// </summary>
    public enum OracleInteractionAction
    {
        None,
        Start,
        StartFailed,
        Stop,
        StopFailed
    }
}
