/*
 * Maps a DNS server contract onto the compute library's DnsServer model. The address and name are
 * copied only when non-empty, so a null or empty value leaves the model's default in place.
 */
namespace Replay.Common.Implementation.Cloud.WindowsAzure.RestApi.Converters.VirtualMachineManagement
{
    using DnsServerContract = Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.DnsServer;
    using DnsServerModel = Microsoft.WindowsAzure.Management.Compute.Models.DnsServer;

    public static class DnsServerConverter
    {
        public static DnsServerModel ToDnsServer(this DnsServerContract server)
        {
            var result = new DnsServerModel();

            if (!string.IsNullOrEmpty(server.IpAddress))
            {
                result.Address = server.IpAddress;
            }

            if (!string.IsNullOrEmpty(server.Name))
            {
                result.Name = server.Name;
            }

            return result;
        }
    }
}
