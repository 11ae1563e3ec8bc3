namespace Replay.Common.Contracts.Virtualization.HyperV.Protection.V2012
{
    /// <summary>
    /// Msvm_VirtualHardDiskSettingData.Type (Hyper-V 2012 and later).
    /// </summary>
    public enum VirtualHardDiskType
    {
        Fixed = 2,
        Dynamic = 3,
        Differencing = 4
    }
}
