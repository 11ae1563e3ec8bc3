/*
 * Converts a contract configuration set into the management library's ConfigurationSet, copying
 * its type and, for network sets, its endpoints, subnets, static address and public IPs. Windows
 * and Linux provisioning sets are rejected with NotSupportedException, which also propagates out
 * of role conversion.
 */
using Microsoft.WindowsAzure.Management.Compute.Models;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles.ConfigurationSets;
using System;
using System.Linq;

namespace Replay.Common.Implementation.Cloud.WindowsAzure.RestApi.Converters.VirtualMachineManagement.Roles.ConfigurationSets
{
    public static class ConfigurationSetConverter
    {
        public static ConfigurationSet ToConfigurationSet(this ConfigurationSetBase configurationSet)
        {
            var set = new ConfigurationSet
            {
                ConfigurationSetType = configurationSet.ConfigurationType,
            };

            var networkConfigurationSet = configurationSet as NetworkConfigurationSet;
            if(networkConfigurationSet != null) { FillNetworkConfiguration(set, networkConfigurationSet); }

            var windowsSet = configurationSet as WindowsProvisioningConfigurationSet;
            // The network fill runs before these checks, but a rejected provisioning set never
            // returns its partly built result.
            if(windowsSet != null) { throw new NotSupportedException(); }

            var linuxSet = configurationSet as LinuxProvisioningConfigurationSet;
            if(linuxSet != null) { throw new NotSupportedException(); }

            return set;
        }

        /// <summary>
        /// Each member is copied only when the source holds a non-empty value, so null or empty
        /// collections and strings leave the target property untouched. Endpoints and public IPs go
        /// through their own converters, while subnet names are assigned without projection.
        /// </summary>
        private static void FillNetworkConfiguration(ConfigurationSet target, NetworkConfigurationSet source)
        {
            if(source.InputEndpoints != null && source.InputEndpoints.Any()) { target.InputEndpoints = source.InputEndpoints.Select(ie => ie.ToInputEndpoint()).ToList(); }
            if(source.SubnetNames != null && source.SubnetNames.Any()) { target.SubnetNames = source.SubnetNames; }
            if(!String.IsNullOrEmpty(source.StaticVirtualNetworkIpAddress)) { target.StaticVirtualNetworkIPAddress = source.StaticVirtualNetworkIpAddress; }
            if(source.PublicIps != null && source.PublicIps.Any()) { target.PublicIPs = source.PublicIps.Select(ip => ip.ToPublicIp()).ToList(); }
        }
    }
}
