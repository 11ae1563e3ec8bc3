namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using Replay.Common.Contracts.Virtualization;
    using Replay.Common.Contracts.Virtualization.ESXi;
    using Replay.Common.Contracts.Virtualization.VSphereApi;
    using Replay.Common.Implementation.Virtualization;
    using VimApi;

    /// <summary>
    /// Defines an ESX(i) compute resource such as a host system or cluster. This class reflects the 
    /// <see cref="VimApi.ComputeResource"/> class.
    /// </summary>
    public class EsxComputeResource : EsxObjectBase, IEsxComputeResource
    {
        /// <summary>
        /// Defines the minimum supported virtual machine version.
        /// </summary>
        private const int MinSupportedVirtualMachineVersion = 7;

        /// <summary>
        /// Initializes a new instance of the <see cref="EsxComputeResource"/> class.
        /// </summary>
        /// <param name="mor">The vCenter managed object reference.</param>
        public EsxComputeResource(ManagedObjectReference mor) : base(mor)
        {
        }

        /// <summary>
        /// Gets the datacenter Id.
        /// </summary>
        public string DatacenterId => ObjectsProvider.FindParentIdByEsxTypeName(ParentMor, "Datacenter");

        /// <summary>
        /// Gets or sets the datastore Ids.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "Datastore", Justification = "VMware term")]
        public ICollection<string> DatastoreIds { get; private set; }

        /// <summary>
        /// Gets the collection of ESX Datastores.
        /// </summary>
        public IEnumerable<IEsxDatastore> Datastores => ObjectsProvider.Datastores.WhereIds(DatastoreIds);

        /// <summary>
        /// Gets an array of <see cref="IEsxResourcePool"/> objects.
        /// </summary>
        public IEnumerable<IEsxResourcePool> ResourcePools => ObjectsProvider.ResourcePools.Values.Where(cr => cr.ComputeResourceId == Id);

        /// <summary>
        /// Gets an array of <see cref="IEsxHostSystem"/> objects.
        /// </summary>
        public IEnumerable<IEsxHostSystem> HostSystems => ObjectsProvider.HostSystems.Values.Where(hs => hs.ComputeResource.Id == Id);

        /// <summary>
        /// Gets an array of <see cref="IEsxVirtualApp"/> objects.
        /// </summary>
        public IEnumerable<IEsxVirtualApp> VirtualApps => ObjectsProvider.VirtualApps.Values.Where(cr => cr.ComputeResourceId == Id);

        /// <summary>
        /// Gets the a value indicating whether this is a cluster.
        /// </summary>
        public bool IsCluster => Mor.type.Equals("ClusterComputeResource");

        /// <summary>
        /// Gets or sets the environment browser managed object reference.
        /// </summary>
        private ManagedObjectReference EnvironmentBrowser { get; set; }

        /// <summary>
        /// Gets an <see cref="EsxComputeResourceSummary"/> representing this compute resource.
        /// </summary>
        /// <returns>An EsxComputeResourceSummary object.</returns>
        public EsxComputeResourceSummary GetSummary()
        {
            // Each collection below is read through ObjectsProvider when this runs, so the summary
            // reflects the cache at call time.
            var summary = new EsxComputeResourceSummary
            {
                Id = Id,
                Name = Name
            };

            foreach (var datastore in Datastores)
            {
                summary.Datastores.Add(datastore.GetSummary());
            }

            foreach (var pool in ResourcePools)
            {
                summary.ResourcePools.Add(pool.GetSummary());
            }

            // Only creatable versions at or above the minimum are listed; the descriptor key
            // becomes the Id.
            foreach (var config in GetSupportedVmVersions())
            {
                summary.SupportedVirtualMachineVersions.Add(
                    new EsxObjectBaseSummary
                    {
                        Id = config.key,
                        Name = config.description
                    });
            }

            foreach (var pool in VirtualApps)
            {
                summary.VirtualApps.Add(pool.GetSummary());
            }

            foreach (var host in HostSystems)
            {
                summary.EsxHostSystems.Add(host.GetSummary());
            }

            return summary;
        }
        
        /// <summary>
        /// Gets the supported virtual devices.
        /// </summary>
        /// <returns>An array of <see cref="VimApi.VirtualDevice"/> objects that represent the supported library devices.</returns>
        public virtual IEnumerable<VirtualDevice> GetSupportedVirtualDevices()
        {
            // Without an environment browser property there is nothing to query, so an empty set
            // is returned instead of calling the server.
            if (EnvironmentBrowser == null)
            {
                return new VirtualDevice[0];
            }

            // This property is handled differently, as the devices are fetched using an API that accepts a EnvironmentBrowser managed object reference.
            var config = EsxServer.Query(service => service.QueryConfigOption(EnvironmentBrowser, null, null));
            // Unlike the sibling queries, a missing result here throws instead of returning empty.
            if (config == null || config.defaultDevice == null)
            {
                throw new VcenterException(VirtualizationLocalization.CouldNotFindAnyDevicesInComputeResource);
            }

            return config.defaultDevice;
        }

        /// <summary>
        /// Gets the supported physical devices.
        /// </summary>
        /// <returns>An array of <see cref="VimApi.ConfigTarget"/> objects that represent the supported physical devices.</returns>
        public virtual ConfigTarget GetBackingPhysicalDevices()
        {
            // Null means no environment browser is known; callers must handle it.
            if (EnvironmentBrowser == null)
            {
                return null;
            }

            var config = EsxServer.Query(service => service.QueryConfigTarget(EnvironmentBrowser, null));
            return config;
        }

        /// <summary>
        /// Gets supported virtual machine versions.
        /// </summary>
        /// <returns>An array of <see cref="VimApi.VirtualMachineConfigOptionDescriptor"/> objects that represent the supported virtual machine versions.</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "not a property")]
        public IEnumerable<VirtualMachineConfigOptionDescriptor> GetSupportedVmVersions()
        {
            if (this.EnvironmentBrowser == null)
            {
                return new VirtualMachineConfigOptionDescriptor[0];
            }

            // The result is enumerated without a null check.
            var result = EsxServer.Query(service => service.QueryConfigOptionDescriptor(EnvironmentBrowser));

            // Assumes keys shaped like "vmx-NN": the first four characters are skipped, so
            // "vmx-13" gives 13. A shorter or non-numeric key throws ArgumentOutOfRangeException
            // or FormatException.
            var supportedVms = from descriptor in result
                               where descriptor.createSupported && int.Parse(descriptor.key.Substring(4), CultureInfo.InvariantCulture) >= MinSupportedVirtualMachineVersion
                               select descriptor;

            // Materialized so the server query and filter run once here and not on each
            // enumeration.
            return supportedVms.ToArray();
        }

        /// <summary>
        /// Gets the available children of this ESX compute resource, which are the children of its resources folder.
        /// </summary>
        /// <returns>The children of the resources folder.</returns>
        public override IEnumerable<IEsxObject> GetChildren(InventoryViewKind viewKind)
        {
            // the vcenter inventory doesn't show compute resource objects (cluster, host system) as vms or folders are;
            // this is non-existing node (shows datacenter/host/cluster/vm instead of datacenter/host/cluster/resources/vm)
            var members = base.GetChildren(viewKind);
            // Single throws unless exactly one child is named "resources" (case-insensitive), so a
            // missing or duplicated folder fails the whole call.
            var resourcesFolder = members.Single(c => string.Equals(c.Name, "resources", StringComparison.OrdinalIgnoreCase));
            return resourcesFolder.GetChildren(viewKind);
        }

        /// <summary>
        /// Sets a property for a <see cref="ComputeResource"/> object.
        /// </summary>
        /// <param name="name">The name of the property to set.</param>
        /// <param name="value">The new value to set for the property.</param>
        internal override void SetProperty(string name, object value)
        {
            // The base class handles the common properties first; only the two below are specific
            // to compute resources.
            base.SetProperty(name, value);
            switch (name)
            {
                case "datastore":
                    // Replaced, not appended, so each update of the property fully resets the
                    // list. A value that is not a reference array yields an empty list.
                    this.DatastoreIds = new List<string>();
                    foreach (var datastore in value as ManagedObjectReference[] ?? new ManagedObjectReference[0])
                    {
                        this.DatastoreIds.Add(datastore.Value);
                    }

                    break;
                case "environmentBrowser":
                    // A value of another type sets null, which makes the device and version
                    // queries return empty or null.
                    this.EnvironmentBrowser = value as ManagedObjectReference;
                    break;
            }
        }
    }
}
