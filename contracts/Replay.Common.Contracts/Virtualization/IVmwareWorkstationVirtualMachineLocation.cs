namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A machine exported to VMware Workstation: the folder its .vmx and disks go in.
    /// </summary>
    public interface IVmwareWorkstationVirtualMachineLocation : IVirtualMachineLocation
    {
        string FullTargetPath { get; }
    }
}
