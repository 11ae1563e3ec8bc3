namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// How the disks of a machine exported to ESXi take space: all at once, or as they fill.
    /// </summary>
    public enum VmwareEsxDiskProvisioning
    {
        ThickProvisioned,
        ThinProvisioned
    }
}
