namespace Replay.Common.Contracts.Export
{
    /// <summary>
    /// Names the VMware proxy process a job's disk library work runs in.
    /// </summary>
    public interface IVMProxyProcessDescriptor
    {
        VMProxyProcessDescription ProxyProcessDescription { get; }
    }
}
