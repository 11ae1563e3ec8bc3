/*
 * Creates a REST API request executor bound to the given X.509 certificate.
 */
using System.Security.Cryptography.X509Certificates;

namespace Replay.Common.Implementation.Cloud.WindowsAzure.RestApi
{
    public interface IWindowsAzureRestApiRequestExecutorFactory
    {
        IWindowsAzureRestApiRequestExecutor Create(X509Certificate2 certificate);
    }
}
