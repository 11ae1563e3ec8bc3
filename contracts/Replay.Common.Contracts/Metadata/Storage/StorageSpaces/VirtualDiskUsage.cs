/*
 * What a virtual disk is used or reserved for, CIM numbers 0 to 17. Names overlap UsageType but
 * the numbers can differ. ReservedForMigrationServices is 5 in both, while ReservedForSparing is
 * 17 here and 8 in UsageType.
 */
namespace Replay.Common.Contracts.Metadata.Storage.StorageSpaces
{
    /// <summary>
    /// MSFT_VirtualDisk.Usage numbers.
    /// </summary>
    public enum VirtualDiskUsage : ushort
    {
        Unknown = 0,
        Other = 1,
        Unrestricted = 2,
        ReservedForComputerSystem = 3,
        ReservedForReplicationServices = 4,
        ReservedForMigrationServices = 5,
        LocalReplicaSource = 6,
        RemoteReplicaSource = 7,
        LocalReplicaTarget = 8,
        RemoteReplicaTarget = 9,
        LocalReplicaSourceOrTarget = 10,
        RemoteReplicaSourceOrTarget = 11,
        DeltaReplicaTarget = 12,
        ElementComponent = 13,
        ReservedAsPoolContributor = 14,
        CompositeVolumeMember = 15,
        CompositeVirtualDiskMember = 16,
        ReservedForSparing = 17
    }
}
