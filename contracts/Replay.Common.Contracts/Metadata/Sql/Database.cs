/*
 * Adds to DatabaseBase one SQL Server database's numeric id, state flags, availability group
 * details, and lists of its file groups, full-text catalogs and roles.
 */
using System.Collections.ObjectModel;
using Replay.Common.Contracts.Metadata.Sql.Base;

namespace Replay.Common.Contracts.Metadata.Sql
{
    /// <summary>
    /// The metadata of a SQL Server database.
    /// </summary>
    public class Database : DatabaseBase
    {
        public int Id { get; set; }

        public bool IsOnline { get; set; }

        public bool IsDeleted { get; set; }

        public bool IsAccessible { get; set; }

        public bool IsSystemDatabase { get; set; }

        public string AvailabilityGroupName { get; set; }

        public bool IsAvailabilitySynchronizationError { get; set; }

        /// <summary>
        /// FileGroups, FullTextCatalogs and Roles start as empty collections, so callers can Add
        /// without a null check; a setter can still replace them with null.
        /// </summary>
        public Collection<FileGroup> FileGroups { get; set; } = new Collection<FileGroup>();

        public Collection<FullTextCatalog> FullTextCatalogs { get; set; } = new Collection<FullTextCatalog>();

        public Collection<Role> Roles { get; set; } = new Collection<Role>();
    }
}
