namespace Replay.Common.Contracts.NetworkScanner
{
    /// <summary>
    /// The hypervisor a found computer answers as.
    /// </summary>
    public enum HypervisorType
    {
        Unknown = 0,
        VmWare = 1
    }
}
