/*
 * Whether an endpoint access rule lets matching traffic through or blocks it.
 */
namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles.ConfigurationSets
{
    public enum EndpointAclAction
    {
        Permit,
        Deny
    }
}
