namespace Replay.Common.Contracts.Metadata.Sql.Base
{
    public static class DatabaseBaseExtensions
    {
        /// <summary>
        /// Whether the database is a secondary replica of an availability group.
        /// </summary>
        public static bool IsSecondaryRoleDatabase(this DatabaseBase database)
        {
            return database.AvailabilityReplicaRole == AvailabilityReplicaRole.Secondary;
        }
    }
}
