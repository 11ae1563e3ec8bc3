// Stand-in for Microsoft.Storage.Vds.ServiceLoader of the VDS interop library, which connects to
// the Windows Virtual Disk Service. Here it hands out the in-memory service a test has filled.
using System;

namespace Microsoft.Storage.Vds
{
    public class ServiceLoader : IDisposable
    {
        /// <summary>The service LoadService returns: the disks, packs and volumes of this "machine".</summary>
        public static Service Inventory { get; set; } = new Service();

        public Service LoadService(string machineName)
        {
            return Inventory ?? throw new VdsException("The Virtual Disk Service is not available");
        }

        public void Dispose()
        {
        }
    }
}
