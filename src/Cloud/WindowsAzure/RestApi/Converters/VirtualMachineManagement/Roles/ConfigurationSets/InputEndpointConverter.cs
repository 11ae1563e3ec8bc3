/*
 * Converts a contract input endpoint to the library's InputEndpoint. The private port becomes
 * LocalPort, the public port becomes Port, and optional settings are copied only when they carry a
 * value. The probe configuration and each ACL rule go through their own converters.
 */
using Microsoft.WindowsAzure.Management.Compute.Models;
using InputEndpoint = Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles.ConfigurationSets.InputEndpoint;
using System;
using System.Linq;

namespace Replay.Common.Implementation.Cloud.WindowsAzure.RestApi.Converters.VirtualMachineManagement.Roles.ConfigurationSets
{
    public static class InputEndpointConverter
    {
        public static Microsoft.WindowsAzure.Management.Compute.Models.InputEndpoint ToInputEndpoint(this InputEndpoint endpoint)
        {
            var inputEndpoint = new Microsoft.WindowsAzure.Management.Compute.Models.InputEndpoint
            {
                LocalPort = endpoint.PrivatePort,
                Port = endpoint.PublicPort,
                EnableDirectServerReturn = endpoint.EnableDirectServerReturn
            };

            if(!String.IsNullOrEmpty(endpoint.LoadBalancedEndpointSetName)) { inputEndpoint.LoadBalancedEndpointSetName = endpoint.LoadBalancedEndpointSetName; }
            if(!String.IsNullOrEmpty(endpoint.Name)) { inputEndpoint.Name = endpoint.Name; }
            if(endpoint.LoadBalancerProbeConfiguration != null) { inputEndpoint.LoadBalancerProbe = endpoint.LoadBalancerProbeConfiguration.ToLoadBalancerProbe(); }
            if(!String.IsNullOrEmpty(endpoint.Protocol)) { inputEndpoint.Protocol = endpoint.Protocol; }
            if(!String.IsNullOrEmpty(endpoint.LoadBalancerName)) { inputEndpoint.LoadBalancerName = endpoint.LoadBalancerName; }
            // An ACL is created only when at least one rule exists; an empty rule list leaves
            // EndpointAcl unset instead of sending an ACL with no rules.
            if(endpoint.EndpointAclRules != null && endpoint.EndpointAclRules.Any())
            {
                inputEndpoint.EndpointAcl = new EndpointAcl
                {
                    Rules = endpoint.EndpointAclRules.Select(r => r.ToAccessControlListRule()).ToList()
                };
            }
            // A zero or negative timeout is treated as not given, so the target keeps its default.
            if(endpoint.IdleTimeoutInMinutes > 0)
            {
                inputEndpoint.IdleTimeoutInMinutes = endpoint.IdleTimeoutInMinutes;
            }

            return inputEndpoint;
        }
    }
}
