// Stands in for the product's WCF client (Replay.Common.Client), see CommonClientFactory: a client
// whose disk library management answers in this process.
using System;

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

        public TimeoutSettings TimeoutSettings { get; } = new TimeoutSettings();

        public IVddkApiManagementCommonClient VddkApiManagement { get; }
    }
}
