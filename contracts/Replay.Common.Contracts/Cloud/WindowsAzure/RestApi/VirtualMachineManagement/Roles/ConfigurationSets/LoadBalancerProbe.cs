/*
 * How a load balancer checks an endpoint: protocol, path, port, and the interval and timeout in
 * seconds.
 */
namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles.ConfigurationSets
{
    public class LoadBalancerProbe
    {
        public string Protocol { get; set; }

        public string Path { get; set; }

        public int Port { get; set; }

        public int IntervalInSeconds { get; set; }

        public int TimeoutInSeconds { get; set; }
    }
}
