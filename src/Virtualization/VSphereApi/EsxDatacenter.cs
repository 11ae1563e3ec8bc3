/*
 * Represents a vSphere datacenter whose compute resources and folders are found by filtering the
 * shared `ObjectsProvider` collections on each access, not stored locally. Property values arrive
 * through `SetProperty`, which records the vmFolder reference that `VmFolder` later resolves.
 * Inventory traversal skips the datacenter's own child folders and descends into its "vm" or
 * "host" folder depending on the view kind. `GetSummary` nests one summary per compute resource.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Replay.Common.Contracts.Virtualization.ESXi;
using Replay.Common.Contracts.Virtualization.VSphereApi;
using VimApi;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    public class EsxDatacenter : EsxObjectBase, IEsxDatacenter
    {
        public EsxDatacenter(ManagedObjectReference mor)
            : base(mor)
        {

        }

        public IEnumerable<IEsxComputeResource> ComputeResources
        {
            get { return ObjectsProvider.ComputeResources.Values.Where(cr => cr.DatacenterId == Id); }
        }

        public bool ReadOnlyApi { get; set; }

        public ManagedObjectReference VmFolderReference { get; private set; }
        /// <summary>
        /// Requires `SetProperty` to have stored the vmFolder reference first. `SingleOrDefault`
        /// returns null when no folder has that id and throws when more than one does.
        /// </summary>
        public IEsxFolder VmFolder { get { return ObjectsProvider.Folders.Values.SingleOrDefault(f => f.Id == VmFolderReference.Value); } }

        public string FullName
        {
            get
            {
                string fullName = Name;

                // The loop stops before the topmost ancestor, so the root is left out. For
                // example, with root > Folder A > dc1 the loop prepends only A, giving "A/dc1".
                for (EsxObjectBase p = Parent; p != null && p.Parent != null; p = p.Parent)
                {
                    fullName = string.Format(CultureInfo.InvariantCulture, "{0}/{1}", p.Name, fullName);
                }

                return fullName;
            }
        }

        public IEsxFolder GetFolderById(string id)
        {
            return ObjectsProvider.Folders.Values.SingleOrDefault(f => f.Id == id);
        }

        public EsxDatacenterSummary GetSummary()
        {
            EsxDatacenterSummary summary = new EsxDatacenterSummary
            {
                Id = Id,
                Name = Name,
                ReadOnlyApi = ReadOnlyApi,
            };

            foreach (var computeResource in ComputeResources)
            {
                summary.ComputeResources.Add(computeResource.GetSummary());
            }

            return summary;
        }

        public override IEnumerable<IEsxObject> GetChildren(InventoryViewKind viewKind)
        {
            var children = base.GetChildren(viewKind);

            switch (viewKind)
            {
                case InventoryViewKind.Vm:
                    // `Single` throws unless exactly one child is named "vm", ignoring case. Every
                    // view kind other than `Vm` goes through the "host" folder instead.
                    IEsxObject vmFolder = children.Single(c => String.Equals(c.Name, "vm", StringComparison.OrdinalIgnoreCase));
                    return vmFolder.GetChildren(viewKind);

                default:
                    IEsxObject hostFolder = children.Single(c => String.Equals(c.Name, "host", StringComparison.OrdinalIgnoreCase));
                    return hostFolder.GetChildren(viewKind);
            }
        }

        internal override void SetProperty(string name, object value)
        {
            base.SetProperty(name, value);

            switch (name)
            {
                case "vmFolder":
                    VmFolderReference = value as ManagedObjectReference;
                    return;
            }
        }


    }
}
