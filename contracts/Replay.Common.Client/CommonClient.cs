// Stands in for the product's WCF client (Replay.Common.Client), see CommonClientFactory: a client
// whose disk library management answers in this process; it serves no other service contract.
using System;
using System.Net;

namespace Replay.Common.Client
{
    public class CommonClient : ICommonClient
    {
        public CommonClient(Uri address, IVddkApiManagementCommonClient vddkApiManagement)
        {
            Address = address;
            VddkApiManagement = vddkApiManagement;
        }

        public Uri Address { get; }

        public Uri Uri => Address;

        public NetworkCredential Credential { get; private set; }

        public TimeoutSettings TimeoutSettings { get; } = new TimeoutSettings();

        public IVddkApiManagementCommonClient VddkApiManagement { get; }

        public IVirtualDiskManagementClient VirtualDiskManagement => null;

        public IHyperVAgentManagementClient HyperVAgentManagement => null;

        public void UseSpecificCredentials(NetworkCredential credential)
        {
            Credential = credential;
        }
    }
}
