// Stands in for Microsoft.WindowsAzure.Management.Compute (the classic Azure Service Management
// SDK, Hyak generation), which no registry serves.
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.WindowsAzure.Management.Compute.Models
{
    /// <summary>
    /// Unlike the SDK's response, which derives from AzureOperationResponse, this one carries no
    /// request id or status code.
    /// </summary>
    public class HostedServiceListResponse : IEnumerable<HostedServiceListResponse.HostedService>
    {
        public IList<HostedService> HostedServices { get; set; } = new List<HostedService>();

        public IEnumerator<HostedService> GetEnumerator()
        {
            return HostedServices.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public class HostedService
        {
            public string ServiceName { get; set; }

            public HostedServiceProperties Properties { get; set; }

            public ComputeCapabilities ComputeCapabilities { get; set; }
        }
    }
}
