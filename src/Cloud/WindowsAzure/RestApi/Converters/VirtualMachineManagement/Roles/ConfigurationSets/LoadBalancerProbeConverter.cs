/*
 * Maps a contract load balancer probe to the library's probe, copying interval, timeout and port
 * directly and turning the protocol text into the library's enum.
 */
using Microsoft.WindowsAzure.Management.Compute.Models;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles.ConfigurationSets;
using System;

namespace Replay.Common.Implementation.Cloud.WindowsAzure.RestApi.Converters.VirtualMachineManagement.Roles.ConfigurationSets
{
    public static class LoadBalancerProbeConverter
    {
        public static Microsoft.WindowsAzure.Management.Compute.Models.LoadBalancerProbe ToLoadBalancerProbe(this Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles.ConfigurationSets.LoadBalancerProbe probe)
        {
            var loadBalancerProbe = new Microsoft.WindowsAzure.Management.Compute.Models.LoadBalancerProbe
            {
                IntervalInSeconds = probe.IntervalInSeconds,
                TimeoutInSeconds = probe.TimeoutInSeconds,
                Port = probe.Port
            };
            if(!String.IsNullOrEmpty(probe.Path)) { loadBalancerProbe.Path = probe.Path; }
            if(!String.IsNullOrEmpty(probe.Protocol)) { loadBalancerProbe.Protocol = ParseLoadBalancerProbeTransportProtocolEnum(probe.Protocol); }

            return loadBalancerProbe;
        }

        /// <summary>
        /// Enum.TryParse without an ignore-case flag is case-sensitive and also accepts numeric
        /// text. Any text it rejects silently becomes the enum's default value, zero, so an unknown
        /// protocol such as abc yields the zero member instead of an error.
        /// </summary>
        private static LoadBalancerProbeTransportProtocol ParseLoadBalancerProbeTransportProtocolEnum(string value)
        {
            LoadBalancerProbeTransportProtocol protocol;
            var success = Enum.TryParse(value, out protocol);
            return success ? protocol : default(LoadBalancerProbeTransportProtocol);
        }
    }
}
