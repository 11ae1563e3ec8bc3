/*
 * Maps a contract endpoint ACL rule to the library's AccessControlListRule, turning Action into
 * its string form and copying Order as is.
 */
using Microsoft.WindowsAzure.Management.Compute.Models;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles.ConfigurationSets;
using System;

namespace Replay.Common.Implementation.Cloud.WindowsAzure.RestApi.Converters.VirtualMachineManagement.Roles.ConfigurationSets
{
    public static class EndpointAclRuleConverter
    {
        public static AccessControlListRule ToAccessControlListRule(this EndpointAclRule rule)
        {
            var accessControlListRule = new AccessControlListRule
            {
                Action = rule.Action.ToString(),
                Order = rule.Order
            };
            // Description and RemoteSubnet are set only when non-empty, so null and empty strings
            // both leave the target properties untouched.
            if(!String.IsNullOrEmpty(rule.Description)) { accessControlListRule.Description = rule.Description; }
            if(!String.IsNullOrEmpty(rule.RemoteSubnet)) { accessControlListRule.RemoteSubnet = rule.RemoteSubnet; }

            return accessControlListRule;
        }
    }
}
