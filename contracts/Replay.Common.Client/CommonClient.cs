// Stands in for the product's WCF client (Replay.Common.Client), see CommonClientFactory: a client
// whose disk library management (the VMware proxy) and virtual disk and Hyper-V agent management
// (the Hyper-V agent) answer in this process.
using System;
using System.Net;

namespace Replay.Common.Client
{
    public class CommonClient : ICommonClient
    {
        public CommonClient(Uri address, IVddkApiManagementCommonClient vddkApiManagement, IVirtualDiskManagementClient virtualDiskManagement, IHyperVAgentManagementClient hyperVAgentManagement)
        {
            Address = address;
            VddkApiManagement = vddkApiManagement;
            VirtualDiskManagement = virtualDiskManagement;
            HyperVAgentManagement = hyperVAgentManagement;
        }

        public Uri Address { get; }

        public Uri Uri => Address;

        public NetworkCredential Credential { get; private set; }

        public TimeoutSettings TimeoutSettings { get; } = new TimeoutSettings();

        public IVddkApiManagementCommonClient VddkApiManagement { get; }

        public IVirtualDiskManagementClient VirtualDiskManagement { get; }

        public IHyperVAgentManagementClient HyperVAgentManagement { get; }

        public void UseSpecificCredentials(NetworkCredential credential)
        {
            Credential = credential;
        }
    }
}
