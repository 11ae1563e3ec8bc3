// Stands in for Microsoft.Azure.Common (the runtime of the classic Azure Service Management SDK),
// which no registry serves.
using System.Security.Cryptography.X509Certificates;

namespace Microsoft.Azure
{
    /// <summary>
    /// A subscription id and the management certificate that the clients authenticate with.
    /// </summary>
    public class CertificateCloudCredentials
    {
        public CertificateCloudCredentials(string subscriptionId, X509Certificate2 managementCertificate)
        {
            SubscriptionId = subscriptionId;
            ManagementCertificate = managementCertificate;
        }

        public string SubscriptionId { get; }

        public X509Certificate2 ManagementCertificate { get; }
    }
}
