namespace Replay.ServiceHost.Contracts.Certificates
{
    /// <summary>
    /// The certificates the service host presents.
    /// </summary>
    public interface ICertificateService
    {
        /// <summary>The thumbprint (hex SHA-1) of the server certificate.</summary>
        string GetServerCertificateThumbprint();
    }
}
