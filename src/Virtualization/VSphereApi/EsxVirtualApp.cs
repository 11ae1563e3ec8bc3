/*
 * Represents a vSphere virtual app in the cached inventory. Of the property updates that arrive
 * through SetProperty, only "owner" is kept here, and it is used to find the owning compute
 * resource. Member virtual machines are not stored. On each access they are found by scanning the
 * objects provider for VMs whose VirtualAppId matches this Id, ignoring case.
 */
using System.Collections.Generic;
using System.Linq;
using VimApi;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    public class EsxVirtualApp : EsxObjectBase, IEsxVirtualApp
    {
        public EsxVirtualApp(ManagedObjectReference mor)
            : base(mor)
        {
        }

        public override IEnumerable<IEsxObject> GetChildren(Contracts.Virtualization.VSphereApi.InventoryViewKind viewKind)
        {
            // Union removes duplicates by default equality, so a VM that is already among the base
            // children is not yielded twice.
            return base.GetChildren(viewKind).Union(VirtualMachines);
        }

        private ManagedObjectReference OwnerMor { get; set; }

        public IEnumerable<EsxVirtualMachine> VirtualMachines => ObjectsProvider.VirtualMachines.Values.Where(vm => string.Equals(vm.VirtualAppId, Id, System.StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Walks up from OwnerMor to the nearest ancestor of either compute resource type, so the
        /// result follows the last owner value given to SetProperty.
        /// </summary>
        public string ComputeResourceId =>
            ObjectsProvider.FindParentIdByEsxTypeName(OwnerMor,
                "ComputeResource",
                "ClusterComputeResource");

        internal override void SetProperty(string name, object value)
        {
            base.SetProperty(name, value);
            switch (name)
            {
                case "owner":
                    // A value that is not a ManagedObjectReference sets OwnerMor to null.
                    OwnerMor = value as ManagedObjectReference;
                    break;
            }
        }

        public Contracts.Virtualization.ESXi.EsxVirtualAppSummary GetSummary()
        {
            var summary = new Contracts.Virtualization.ESXi.EsxVirtualAppSummary()
            {
                Id = Id,
                Name = Name
            };
            // Each pass re-runs the VirtualMachines scan, so the summary reflects the provider's
            // contents at call time.
            foreach (var vm in VirtualMachines)
            {
                summary.VirtualMachines.Add(vm.GetShortSummary());
            }
            return summary;
        }
    }
}
