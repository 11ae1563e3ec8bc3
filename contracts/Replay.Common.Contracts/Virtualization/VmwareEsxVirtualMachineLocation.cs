/*
 * Carries what an export to ESXi or vCenter needs. This includes the server, the credentials and
 * the managed-object ids of where the machine goes, all fixed at construction. It also holds
 * settable options for hardware version, disk placement, provisioning, transport and the proxy
 * process, which are filled in afterwards. Description is also the object's ToString text, through
 * the base class.
 */
using System.Collections.Generic;
using Replay.Common.Contracts.Export;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A machine on an ESXi host or vCenter: the server to connect to and the managed-object ids of
    /// where the machine goes.
    /// </summary>
    public class VmwareEsxVirtualMachineLocation : VirtualMachineLocation, IVmwareEsxVirtualMachineLocation, IVMProxyProcessDescriptor
    {
        /// <summary>
        /// name goes to the base class, which exposes it as Name and ends Description with it.
        /// </summary>
        public VmwareEsxVirtualMachineLocation(string vcenterHost, int vcenterPort, string userName, string password, string datastoreId,
            string resourcePoolId, string computeResourceId, string datacenterId, string name)
            : base(name)
        {
            VcenterHost = vcenterHost;
            VcenterPort = vcenterPort;
            UserName = userName;
            Password = password;
            DatastoreId = datastoreId;
            ResourcePoolId = resourcePoolId;
            ComputeResourceId = computeResourceId;
            DatacenterId = datacenterId;
        }

        public string VcenterHost { get; }

        public int VcenterPort { get; }

        public string UserName { get; }

        public string Password { get; }

        public string DatastoreId { get; }

        public string ResourcePoolId { get; }

        public string ComputeResourceId { get; }

        public string DatacenterId { get; }

        public string FolderId { get; set; }

        public string Uuid { get; set; }

        public string VirtualMachineVersion { get; set; }

        public string StorageProfileId { get; set; }

        public bool UseVirtualMachineConfigurationFiles { get; set; }

        public bool GenerateNewMacAddressAndUuid { get; set; }

        public bool RemoveRapidRecoveryKeys { get; set; }

        public VmwareEsxDiskProvisioning Provisioning { get; set; }

        public string PreferredTransport { get; set; }

        public VmwareEsxDiskAllocation AllocationPolicy { get; set; }

        /// <summary>
        /// The list is created here and cannot be replaced, only filled. Each entry gives one disk
        /// number its datastore and storage profile.
        /// </summary>
        public IList<VmwareEsxDiskStorageMapping> DiskStorageMappings { get; } = new List<VmwareEsxDiskStorageMapping>();

        /// <summary>The VMware proxy process the export's disk library work runs in.</summary>
        public VMProxyProcessDescription ProxyProcessDescription { get; set; }

        /// <summary>
        /// For example, host esx01, port 443, datastore datastore-12 and name web give
        /// esx01:443/datastore-12/web.
        /// </summary>
        public override string Description => VcenterHost + ":" + VcenterPort + "/" + DatastoreId + "/" + Name;
    }
}
