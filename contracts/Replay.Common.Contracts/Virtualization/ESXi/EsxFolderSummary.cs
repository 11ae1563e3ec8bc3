/*
 * Describes a folder node that nests subfolders of its own type, so the folders form a tree of any
 * depth. Both lists start empty.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Virtualization.ESXi
{
    /// <summary>
    /// A folder with its virtual machines and subfolders.
    /// </summary>
    public class EsxFolderSummary : EsxObjectBaseSummary
    {
        public EsxFolderSummary()
        {
            VirtualMachines = new Collection<EsxVirtualMachineSummary>();
            Folders = new Collection<EsxFolderSummary>();
        }

        public ICollection<EsxVirtualMachineSummary> VirtualMachines { get; set; }

        /// <summary>
        /// Subfolders are EsxFolderSummary too, so walking the tree needs recursion.
        /// </summary>
        public ICollection<EsxFolderSummary> Folders { get; set; }
    }
}
