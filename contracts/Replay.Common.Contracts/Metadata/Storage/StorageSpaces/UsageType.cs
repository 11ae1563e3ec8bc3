/*
 * What a storage pool is used or reserved for, CIM numbers 0 to 8. It is a separate enum from
 * VirtualDiskUsage, whose like-named members can have different numbers.
 */
namespace Replay.Common.Contracts.Metadata.Storage.StorageSpaces
{
    /// <summary>
    /// MSFT_StoragePool.Usage numbers.
    /// </summary>
    public enum UsageType : ushort
    {
        Unknown = 0,
        Other = 1,
        Unrestricted = 2,
        ReservedForComputerSystem = 3,
        ReservedAsDeltaReplicaContainer = 4,
        ReservedForMigrationServices = 5,
        ReservedForLocalReplicationServices = 6,
        ReservedForRemoteReplicationServices = 7,
        ReservedForSparing = 8
    }
}
