// Stands in for Microsoft.WindowsAzure.Management.Compute (the classic Azure Service Management
// SDK, Hyak generation), which no registry serves.

namespace Microsoft.WindowsAzure.Management.Compute.Models
{
    public class LoadBalancerProbe
    {
        public string Path { get; set; }

        public int Port { get; set; }

        public LoadBalancerProbeTransportProtocol Protocol { get; set; }

        public int? IntervalInSeconds { get; set; }

        public int? TimeoutInSeconds { get; set; }
    }
}
