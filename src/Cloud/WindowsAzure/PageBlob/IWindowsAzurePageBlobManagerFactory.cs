/*
 * Builds a page blob manager from Windows Azure credentials, with a cancellation token given at
 * creation.
 */
using System.Threading;
using Replay.Common.Contracts.Cloud.Credentials;

namespace Replay.Common.Implementation.Cloud.WindowsAzure.PageBlob
{
    public interface IWindowsAzurePageBlobManagerFactory
    {
        IWindowsAzurePageBlobManager Create(WindowsAzureCredentials credentials, CancellationToken cancellationToken);
    }
}
