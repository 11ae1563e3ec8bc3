using System.Security.Cryptography.X509Certificates;

namespace Replay.ServiceHost.Contracts.Certificates
{
    /// <summary>
    /// The certificates the service host presents.
    /// </summary>
    public interface ICertificateService
    {
        /// <summary>The thumbprint (hex SHA-1) of the server certificate.</summary>
        string GetServerCertificateThumbprint();

        /// <summary>The certificate the host authenticates with as a client.</summary>
        X509Certificate2 GetClientCertificate();
    }
}
