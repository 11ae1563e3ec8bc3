/*
 * The private front end of an internal load balancer: its subnet and fixed address.
 */
namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement
{
    public class FrontEndIpConfiguration
    {
        public const string ConfigurationType = "Private";

        public string SubnetName { get; set; }

        public string StaticVirtualNetworkIpAddress { get; set; }
    }
}
