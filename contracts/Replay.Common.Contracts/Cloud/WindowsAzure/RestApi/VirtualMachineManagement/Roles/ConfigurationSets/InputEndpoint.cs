/*
 * An endpoint opened on a virtual machine: a public port mapped to a private port over a protocol,
 * an optional load-balanced set with its probe, access rules and an idle timeout.
 */
using System.Collections.Generic;

namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles.ConfigurationSets
{
    public class InputEndpoint
    {
        public string Name { get; set; }

        public string Protocol { get; set; }

        public int PrivatePort { get; set; }

        public int PublicPort { get; set; }

        public bool EnableDirectServerReturn { get; set; }

        public string LoadBalancedEndpointSetName { get; set; }

        public string LoadBalancerName { get; set; }

        public LoadBalancerProbe LoadBalancerProbeConfiguration { get; set; }

        public IList<EndpointAclRule> EndpointAclRules { get; set; }

        public int IdleTimeoutInMinutes { get; set; }
    }
}
