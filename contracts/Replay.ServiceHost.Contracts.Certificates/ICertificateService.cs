using System.Security.Cryptography.X509Certificates;

namespace Replay.ServiceHost.Contracts.Certificates
{
    /// <summary>
    /// The host's certificates.
    /// </summary>
    public interface ICertificateService
    {
        /// <summary>The certificate the host presents as a client to its own helper services.</summary>
        X509Certificate2 GetClientCertificate();
    }
}
