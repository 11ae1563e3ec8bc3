/*
 * Declares the calls that fill caller-supplied metadata objects and build volume groups from them:
 * components come from agent metadata or a volume list, go with that metadata into the
 * per-application or combined group calls, and the resulting group collections can then be merged.
 * The fill calls come in blocking and Task-returning pairs.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Storage.Deduplication;
using Replay.Common.Contracts.Metadata.VolumeGroups;

namespace Replay.Common.Contracts.Metadata
{
    /// <summary>
    /// Gathers the local agent's metadata and groups its volumes by the applications (Exchange,
    /// SQL Server, Oracle) whose files span them, for application-consistent backup.
    /// </summary>
    public interface ICommonMetadataService
    {
        /// <summary>
        /// Returns nothing; results land in the object passed in.
        /// </summary>
        void GetCommonBasicMetadata(ICommonBasicMetadata metadata);

        void GetCommonMetadata(ICommonMetadata metadata, bool includeNonSnapableVolumes = false);

        Task GetCommonMetadataAsync(ICommonMetadata metadata, bool includeNonSnapableVolumes = false);

        void GetCommonSummaryMetadata(ICommonSummaryMetadata metadata, bool includeNonSnapableVolumes = false);

        Task GetCommonSummaryMetadataAsync(ICommonSummaryMetadata metadata, bool includeNonSnapableVolumes = false);

        /// <summary>
        /// Its result is the components argument that the group calls below take.
        /// </summary>
        IEnumerable<VolumeComponents> GetVolumeComponentsFromAgentMetadata(AgentMetadata metadata);

        IEnumerable<VolumeComponents> GetVolumeComponentsFromVolumes(AgentMetadata metadata, IEnumerable<Volume> volumes);

        VolumeGroupsCollection GetExchangeVolumeGroups(AgentMetadata metadata, IEnumerable<VolumeComponents> components);

        VolumeGroupsCollection GetSqlServerVolumeGroups(AgentMetadata metadata, IEnumerable<VolumeComponents> components);

        VolumeGroupsCollection GetOracleVolumeGroups(AgentMetadata metadata, IEnumerable<VolumeComponents> components);

        VolumeGroupsCollection GetAllVolumeGroups(AgentMetadata metadata, IEnumerable<VolumeComponents> components);

        VolumeGroupsCollection GetVolumeGroupsFromVolumes(AgentMetadata metadata, IEnumerable<Volume> volumes, IEnumerable<VolumeComponents> components, bool isVolumeGroupingEnabled = true);

        /// <summary>
        /// Combines several group collections, such as per-application results, into one.
        /// </summary>
        VolumeGroupsCollection MergeVolumeGroups(IEnumerable<VolumeGroupsCollection> volumeGroupsCollection);

        /// <summary>
        /// Works on one volume, given a VolumeComponents already gathered.
        /// </summary>
        VolumeComponents GetOracleServerComponentsForVolume(AgentMetadata metadata, VolumeName volumeName, VolumeComponents components);

        DeduplicationJobInfoCollection GetCurrentDeduplicationJobs();

        /// <summary>
        /// Takes the full metadata, where CloudType lives, rather than the summary.
        /// </summary>
        void ResolveCloudType(ICommonMetadata metadata);
    }
}
