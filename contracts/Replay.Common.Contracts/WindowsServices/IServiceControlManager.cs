namespace Replay.Common.Contracts.WindowsServices
{
    /// <summary>
    /// The Windows service control manager of the machine.
    /// </summary>
    public interface IServiceControlManager
    {
        /// <summary>The service (or driver) of that name, null when there is none.</summary>
        IWindowsService OpenService(string serviceName);
    }
}
