namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// Whether a Hyper-V machine is a host's own or a failover cluster's role.
    /// </summary>
    public enum VirtualMachineResourceType
    {
        VirtualMachine,
        ClusterVirtualMachine
    }
}
