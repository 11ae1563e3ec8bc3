/*
 * Describes one host or cluster as a tree node holding its datastores, resource pools, vApps,
 * hosts and supported machine versions. Each of these lists starts empty.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Virtualization.ESXi
{
    /// <summary>
    /// A host or cluster with its datastores, pools, vApps, hosts and the hardware versions it creates.
    /// </summary>
    public class EsxComputeResourceSummary : EsxObjectBaseSummary
    {
        /// <summary>
        /// Every collection is created here so callers can add to it at once, without null checks;
        /// a setter can still replace one with null.
        /// </summary>
        public EsxComputeResourceSummary()
        {
            Datastores = new Collection<EsxDatastoreSummary>();
            ResourcePools = new Collection<EsxResourcePoolSummary>();
            SupportedVirtualMachineVersions = new Collection<EsxObjectBaseSummary>();
            VirtualApps = new Collection<EsxVirtualAppSummary>();
            EsxHostSystems = new Collection<EsxHostSystemSummary>();
        }

        public ICollection<EsxDatastoreSummary> Datastores { get; set; }

        public ICollection<EsxResourcePoolSummary> ResourcePools { get; set; }

        /// <summary>
        /// Versions are kept as id and name pairs of the base summary type, not as numbers.
        /// </summary>
        public ICollection<EsxObjectBaseSummary> SupportedVirtualMachineVersions { get; set; }

        public ICollection<EsxVirtualAppSummary> VirtualApps { get; set; }

        public ICollection<EsxHostSystemSummary> EsxHostSystems { get; set; }
    }
}
