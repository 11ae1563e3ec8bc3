/*
 * Models a vSphere folder whose subfolders and virtual machines are found by filtering the shared
 * `ObjectsProvider` collections on folder ids, ignoring case. `GetSummary` recurses through
 * subfolders, so the summary holds the whole tree beneath this folder.
 */
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.Virtualization.ESXi;
using Replay.Common.Contracts.Virtualization.VSphereApi;
using VimApi;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    public class EsxFolder : EsxObjectBase, IEsxFolder
    {
        public EsxFolder(ManagedObjectReference mor)
            : base(mor)
        {

        }

        public string ParentFolderId
        {
            // Resolves the parent reference through `ObjectsProvider`, filtered by the ESX type
            // name "Folder".
            get { return ObjectsProvider.FindParentIdByEsxTypeName(ParentMor, "Folder"); }
        }

        public IEnumerable<EsxVirtualMachine> VirtualMachines
        {
            get { return ObjectsProvider.VirtualMachines.Values.Where(vm => string.Equals(vm.FolderId, Id, System.StringComparison.OrdinalIgnoreCase)); }
        }

        public IEnumerable<IEsxFolder> Folders
        {
            get { return ObjectsProvider.Folders.Values.Where(f => string.Equals(f.ParentFolderId, Id, System.StringComparison.OrdinalIgnoreCase)); }
        }


        public EsxFolderSummary GetSummary()
        {
            EsxFolderSummary summary = new EsxFolderSummary
            {
                Id = Id,
                Name = Name,
            };

            foreach (var vm in VirtualMachines)
            {
                // Virtual machines contribute only their short summary, while each subfolder
                // contributes its full recursive summary.
                summary.VirtualMachines.Add(vm.GetShortSummary());
            }

            foreach (var folder in Folders)
            {
                summary.Folders.Add(folder.GetSummary());
            }
            return summary;
        }
    }
}
