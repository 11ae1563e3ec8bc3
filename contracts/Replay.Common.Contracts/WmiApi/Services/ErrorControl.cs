namespace Replay.Common.Contracts.WmiApi.Services
{
    /// <summary>
    /// Win32_SystemDriver.ErrorControl; the names are the WMI strings.
    /// </summary>
    public enum ErrorControl
    {
        Ignore,
        Normal,
        Severe,
        Critical,
        Unknown
    }
}
