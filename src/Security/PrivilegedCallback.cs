namespace Replay.Common.Implementation.Security
{
    /// <summary>
    /// Represents a delegate for callbacks from elevated execution.
    /// </summary>
    /// <param name="state">Callback method parameter.</param>
    public delegate void PrivilegedCallback(object state);
}
