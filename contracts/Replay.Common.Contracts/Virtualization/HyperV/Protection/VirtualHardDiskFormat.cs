namespace Replay.Common.Contracts.Virtualization.HyperV.Protection
{
    /// <summary>
    /// File format of a Hyper-V virtual hard disk: .vhd, .vhdx, or a VHD Set (.vhds).
    /// </summary>
    public enum VirtualHardDiskFormat
    {
        VHD,
        VHDX,
        VHDSet
    }
}
