namespace Replay.Common.Contracts.WmiApi.Environment
{
    /// <summary>
    /// The hypervisor a machine runs on, or Physical.
    /// </summary>
    public enum VirtualMachineType
    {
        Physical,
        VMWare,
        HyperV,
        VirtualBox,
        Xen,
        Nutanix,
        AmazonEc2
    }
}
