/*
 * Creates a new request executor on every call, each bound to the client certificate passed in.
 */
namespace Replay.Common.Implementation.Cloud.WindowsAzure.RestApi
{
    using System.Security.Cryptography.X509Certificates;

    public sealed class WindowsAzureRestApiRequestExecutorFactory : IWindowsAzureRestApiRequestExecutorFactory
    {
        public IWindowsAzureRestApiRequestExecutor Create(X509Certificate2 certificate)
        {
            return new WindowsAzureRestApiRequestExecutor(certificate);
        }
    }
}
