// Stands in for Microsoft.WindowsAzure.Management.Compute (the classic Azure Service Management
// SDK, Hyak generation), which no registry serves.

namespace Microsoft.WindowsAzure.Management.Compute.Models
{
    public class InputEndpoint
    {
        public string Name { get; set; }

        public string Protocol { get; set; }

        public int? LocalPort { get; set; }

        public int? Port { get; set; }

        public bool? EnableDirectServerReturn { get; set; }

        public string LoadBalancedEndpointSetName { get; set; }

        public string LoadBalancerName { get; set; }

        public LoadBalancerProbe LoadBalancerProbe { get; set; }

        public EndpointAcl EndpointAcl { get; set; }

        public int? IdleTimeoutInMinutes { get; set; }
    }
}
