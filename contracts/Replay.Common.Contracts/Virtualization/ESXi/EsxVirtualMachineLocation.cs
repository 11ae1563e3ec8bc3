using System;
using System.Globalization;

namespace Replay.Common.Contracts.Virtualization.ESXi
{
    /// <summary>
    /// Where a virtual machine is (or goes) on a vSphere server: managed object ids of its
    /// datacenter, compute resource, pool, folder path and datastore.
    /// </summary>
    public class EsxVirtualMachineLocation
    {
        public EsxVirtualMachineLocation()
        {
            CreationDetails = new EsxVirtualMachineCreationDetails();
        }

        public string Id { get; set; }

        public string Name { get; set; }

        public string Uuid { get; set; }

        public string Server { get; set; }

        public int Port { get; set; }

        public string DatacenterId { get; set; }

        public string ComputeResourceId { get; set; }

        public string ResourcePoolId { get; set; }

        /// <summary>A path of folder ids under the datacenter's VM folder.</summary>
        public string FolderId { get; set; }

        public string DatastoreId { get; set; }

        public string StorageProfileId { get; set; }

        /// <summary>The hardware version, e.g. "vmx-13"; none keeps the server's default.</summary>
        public string VirtualMachineVersion { get; set; }

        public EsxVirtualMachineCreationDetails CreationDetails { get; set; }

        /// <summary>https://server[:port]/id; null while the server is unknown.</summary>
        public Uri Uri => Server == null
            ? null
            : new Uri(Port > -1
                ? string.Format(CultureInfo.InvariantCulture, "https://{0}:{1}/{2}", Server, Port, Id)
                : string.Format(CultureInfo.InvariantCulture, "https://{0}/{1}", Server, Id));
    }
}
