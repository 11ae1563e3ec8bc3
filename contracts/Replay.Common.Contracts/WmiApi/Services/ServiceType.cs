namespace Replay.Common.Contracts.WmiApi.Services
{
    /// <summary>
    /// Win32_SystemDriver.ServiceType; the names are the WMI strings without spaces.
    /// </summary>
    public enum ServiceType
    {
        Unknown = 0,
        KernelDriver,
        FileSystemDriver,
        Adapter,
        RecognizerDriver,
        OwnProcess,
        ShareProcess,
        InteractiveProcess
    }
}
