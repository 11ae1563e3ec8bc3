namespace Replay.Common.Contracts.Virtualization.Azure
{
    /// <summary>
    /// A machine exported to Windows Azure.
    /// </summary>
    public interface IWindowsAzureVirtualMachineLocation : IVirtualMachineLocation
    {
        VirtualDiskParameters DisksLocation { get; }
    }
}
