/*
 * One access rule of an endpoint: its order among the rules, its action, and the remote subnet it
 * matches.
 */
namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles.ConfigurationSets
{
    public class EndpointAclRule
    {
        public int Order { get; set; }

        public EndpointAclAction Action { get; set; }

        public string RemoteSubnet { get; set; }

        public string Description { get; set; }
    }
}
