namespace Replay.Common.Contracts.WmiApi.Services
{
    /// <summary>
    /// Win32_Service.StartMode; the names are the WMI strings.
    /// </summary>
    public enum StartMode
    {
        Boot,
        System,
        Auto,
        Manual,
        Disabled
    }
}
