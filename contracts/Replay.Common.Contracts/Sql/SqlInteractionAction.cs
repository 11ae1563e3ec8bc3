namespace Replay.Common.Contracts.Sql
{
    /// <summary>
    /// What a start or stop of an instance's service came to.
    /// </summary>
    public enum SqlInteractionAction
    {
        None,
        ServiceStarted,
        ServiceNotStarted,
        ServiceMountBackModeDone,
        ServiceStopped,
        ServiceStoppingFailed
    }
}
