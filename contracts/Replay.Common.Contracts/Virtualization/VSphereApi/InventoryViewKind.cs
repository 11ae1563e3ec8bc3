namespace Replay.Common.Contracts.Virtualization.VSphereApi
{
    /// <summary>
    /// Which tree of a vSphere inventory is browsed: virtual machines and their folders, or hosts
    /// and clusters.
    /// </summary>
    public enum InventoryViewKind
    {
        Host,
        Vm
    }
}
