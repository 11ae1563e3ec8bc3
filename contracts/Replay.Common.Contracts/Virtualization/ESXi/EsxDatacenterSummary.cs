/*
 * Describes a datacenter node whose compute resources form the next level of the inventory tree.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Virtualization.ESXi
{
    /// <summary>
    /// A datacenter with its compute resources.
    /// </summary>
    public class EsxDatacenterSummary : EsxObjectBaseSummary
    {
        public EsxDatacenterSummary()
        {
            // Created here so callers can add compute resources without a null check.
            ComputeResources = new Collection<EsxComputeResourceSummary>();
        }

        public bool ReadOnlyApi { get; set; }

        public ICollection<EsxComputeResourceSummary> ComputeResources { get; set; }
    }
}
