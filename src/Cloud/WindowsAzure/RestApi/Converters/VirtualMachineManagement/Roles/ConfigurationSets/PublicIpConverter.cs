/*
 * Maps a contract public IP to the library's nested PublicIP type. Unlike input endpoints, the
 * idle timeout is copied even when zero, while Name is set only when non-empty.
 */
using Microsoft.WindowsAzure.Management.Compute.Models;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles.ConfigurationSets;
using System;

namespace Replay.Common.Implementation.Cloud.WindowsAzure.RestApi.Converters.VirtualMachineManagement.Roles.ConfigurationSets
{
    public static class PublicIpConverter
    {
        public static ConfigurationSet.PublicIP ToPublicIp(this PublicIp address)
        {
            var publicIp = new ConfigurationSet.PublicIP
            {
                IdleTimeoutInMinutes = address.IdleTimeoutInMinutes,
            };
            if(!String.IsNullOrEmpty(address.Name)) { publicIp.Name = address.Name; }

            return publicIp;
        }
    }
}
