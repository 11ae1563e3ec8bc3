/*
 * A role's network settings: the endpoints opened on it, the subnets it joins, an optional fixed
 * virtual network address and its public addresses.
 */
using System.Collections.Generic;

namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles.ConfigurationSets
{
    public class NetworkConfigurationSet : ConfigurationSetBase
    {
        public override string ConfigurationType => "NetworkConfiguration";

        public IList<InputEndpoint> InputEndpoints { get; set; }

        public IList<string> SubnetNames { get; set; }

        public string StaticVirtualNetworkIpAddress { get; set; }

        public IList<PublicIp> PublicIps { get; set; }
    }
}
