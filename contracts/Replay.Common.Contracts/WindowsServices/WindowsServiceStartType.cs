namespace Replay.Common.Contracts.WindowsServices
{
    /// <summary>
    /// A service's start type; the values are the SERVICE_*_START numbers.
    /// </summary>
    public enum WindowsServiceStartType
    {
        Boot = 0,
        System = 1,
        Auto = 2,
        Manual = 3,
        Disabled = 4
    }
}
