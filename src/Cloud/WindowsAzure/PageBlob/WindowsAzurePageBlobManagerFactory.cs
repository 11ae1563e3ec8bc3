/*
 * Builds one page blob manager for each call, pairing a blob client made from the credentials with
 * a VHD merger sized to the stream's 4 MB page-write limit and the caller's cancellation token.
 */
using System.Threading;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Implementation.Virtualization.Vhd;

namespace Replay.Common.Implementation.Cloud.WindowsAzure.PageBlob
{
    public sealed class WindowsAzurePageBlobManagerFactory : IWindowsAzurePageBlobManagerFactory
    {
        private readonly IVhdVirtualDiskMergerFactory _mergerFactory;

        public WindowsAzurePageBlobManagerFactory(IVhdVirtualDiskMergerFactory mergerFactory)
        {
            _mergerFactory = mergerFactory;
        }

        public IWindowsAzurePageBlobManager Create(WindowsAzureCredentials credentials, CancellationToken cancellationToken)
        {
            var client = CloudBlobClientGenerator.Create(credentials.Protocol, credentials.AccountName, credentials.AccountKey, credentials.ServiceEndpoint);
            // The merger gets the same per-call write limit that WindowsAzureCloudPageBlobStream
            // uses, since the manager gives it those streams to write through.
            IVhdVirtualDiskMerger merger = _mergerFactory.Create(WindowsAzureCloudPageBlobStream.MaxPageWriteCapacity);
            return new WindowsAzurePageBlobManager(client, merger, cancellationToken);
        }
    }
}
