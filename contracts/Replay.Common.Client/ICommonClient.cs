using System;
using WCFClientBase;

namespace Replay.Common.Client
{
    /// <summary>
    /// The product's generated REST client of one service address, with a proxy per service
    /// contract.
    /// </summary>
    public interface ICommonClient : IClientAuthentication
    {
        Uri Uri { get; }

        IVirtualDiskManagementClient VirtualDiskManagement { get; }

        IHyperVAgentManagementClient HyperVAgentManagement { get; }
    }
}
