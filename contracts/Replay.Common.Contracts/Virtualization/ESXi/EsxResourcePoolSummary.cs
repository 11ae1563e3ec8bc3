/*
 * Describes a resource pool node holding its machines. The pool is linked to its parent by id
 * rather than by reference.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Virtualization.ESXi
{
    /// <summary>
    /// A resource pool with its virtual machines.
    /// </summary>
    public class EsxResourcePoolSummary : EsxObjectBaseSummary
    {
        public EsxResourcePoolSummary()
        {
            VirtualMachines = new Collection<EsxVirtualMachineSummary>();
        }

        /// <summary>
        /// Pools form a hierarchy through this id; IsRoot marks the top of that hierarchy.
        /// </summary>
        public string ParentResourcePoolId { get; set; }

        public bool IsRoot { get; set; }

        public ICollection<EsxVirtualMachineSummary> VirtualMachines { get; set; }
    }
}
