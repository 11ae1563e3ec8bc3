/*
 * Models a vSphere resource pool, deriving its compute resource, VMs, folder-style path and
 * summary from the parent chain and the shared ObjectsProvider.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Replay.Common.Contracts.Virtualization.ESXi;
using Replay.Common.Contracts.Virtualization.VSphereApi;
using ResourcePoolSummary = Replay.Common.Contracts.Virtualization.ESXi.EsxResourcePoolSummary;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    public class EsxResourcePool : EsxObjectBase, IEsxResourcePool
    {
        public EsxResourcePool(VimApi.ManagedObjectReference mor)
            : base(mor)
        {
        }

        /// <summary>
        /// Looks up, starting at ParentMor, the id of an ancestor of either compute resource type.
        /// </summary>
        public string ComputeResourceId => ObjectsProvider.FindParentIdByEsxTypeName(this.ParentMor, "ComputeResource", "ClusterComputeResource");

        /// <summary>
        /// Recomputed on every read by matching each VM's ResourcePoolId to this pool's Id,
        /// ignoring case.
        /// </summary>
        public IEnumerable<IEsxVirtualMachine> VirtualMachines => ObjectsProvider.VirtualMachines.Values.Where(vm => string.Equals(vm.ResourcePoolId, this.Id, System.StringComparison.OrdinalIgnoreCase));

        public string Path
        {
            get
            {
                // Example: pool "Prod" under pool "Resources" under a cluster gives "Resources"
                // combined with "Prod" using the platform's path separator.
                var result = this.Name;
                var parent = this.Parent;
                // A "ClusterComputeResource" ancestor also stops the walk, so neither its name
                // nor those above it become part of the path.
                while (parent != null && parent.EsxType != "ComputeResource" && parent.EsxType != "ClusterComputeResource")
                {
                    result = System.IO.Path.Combine(parent.Name, result);
                    parent = parent.Parent;
                }

                return result;
            }
        }

        public ResourcePoolSummary GetSummary()
        {
            var pool = new ResourcePoolSummary
            {
                Id                  = Id,
                Name                = Name,
                ParentResourcePoolId = ParentMor != null ? ParentMor.Value : null,
                IsRoot              = Id == "ha-root-pool"
            };
            // Each VM in this pool contributes its short summary.
            foreach( var vm in VirtualMachines)
            {
                ((Collection<EsxVirtualMachineSummary>)pool.VirtualMachines).Add( vm.GetShortSummary() );
            }
            return pool;
        }

        public override IEnumerable<IEsxObject> GetChildren( InventoryViewKind viewKind )
        {
            // Union removes duplicates between the base children and this pool's VMs using default
            // equality.
            return base.GetChildren( viewKind ).Union( this.VirtualMachines );
        }
    }
}
