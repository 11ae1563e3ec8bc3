namespace Replay.Common.Contracts.WmiApi
{
    /// <summary>
    /// CIM ResourceType numbers of virtualization resource pools.
    /// </summary>
    public enum VirtualizationResourceType : ushort
    {
        OtherResource = 1
    }
}
