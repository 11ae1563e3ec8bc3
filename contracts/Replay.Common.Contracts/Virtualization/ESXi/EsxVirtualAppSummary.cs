/*
 * Describes a vApp node with its machines, the list starting empty so callers can add to it at
 * once.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Virtualization.ESXi
{
    /// <summary>
    /// A vApp with its virtual machines.
    /// </summary>
    public class EsxVirtualAppSummary : EsxObjectBaseSummary
    {
        public EsxVirtualAppSummary()
        {
            VirtualMachines = new Collection<EsxVirtualMachineSummary>();
        }

        public ICollection<EsxVirtualMachineSummary> VirtualMachines { get; set; }
    }
}
