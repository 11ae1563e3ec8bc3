namespace Replay.Common.Contracts.Metadata.Sql.Base
{
    /// <summary>
    /// A database's role in its availability group, numbered as
    /// sys.dm_hadr_availability_replica_states.role.
    /// </summary>
    public enum AvailabilityReplicaRole
    {
        Resolving = 0,
        Primary = 1,
        Secondary = 2
    }
}
