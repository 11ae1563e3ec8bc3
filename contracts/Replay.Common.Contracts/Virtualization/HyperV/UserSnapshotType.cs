namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// Msvm_VirtualSystemSettingData.UserSnapshotType: the checkpoint type of a machine.
    /// </summary>
    public enum UserSnapshotType : ushort
    {
        Disabled = 2,
        Production = 3,
        ProductionOnly = 4,
        Standard = 5
    }
}
