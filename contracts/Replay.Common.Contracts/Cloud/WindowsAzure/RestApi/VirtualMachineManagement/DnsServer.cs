/*
 * A DNS server given to a deployment, by name and address.
 */
namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement
{
    public class DnsServer
    {
        public string Name { get; set; }

        public string IpAddress { get; set; }
    }
}
