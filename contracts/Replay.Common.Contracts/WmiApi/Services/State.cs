namespace Replay.Common.Contracts.WmiApi.Services
{
    /// <summary>
    /// Win32_Service.State; the names are the WMI strings without spaces ("Start Pending" is
    /// StartPending).
    /// </summary>
    public enum State
    {
        Unknown = 0,
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }
}
