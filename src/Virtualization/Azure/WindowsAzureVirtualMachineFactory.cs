/*
 * Looks up an Azure blob container named by a virtual machine location and wraps it in a
 * WindowsAzureVirtualMachine. Attach requires the container to exist already and otherwise throws
 * a localized InvalidOperationException. Create makes the container, with no public access, when
 * it is missing. Both build the machine with the same disk factory and metadata and differ only in
 * the final flag: true from Attach, false from Create.
 */
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.Azure;
using Replay.Common.Implementation.Cloud.WindowsAzure;
using Replay.Common.Implementation.Virtualization.Vhd;
using Replay.Localization.Base.Contracts;
using System;
using System.Threading;
using VirtualDiskParameters = Replay.Common.Contracts.Virtualization.Azure.VirtualDiskParameters;

namespace Replay.Common.Implementation.Virtualization.Azure
{
    public sealed class WindowsAzureVirtualMachineFactory : IWindowsAzureVirtualMachineFactory
    {
        private readonly IVhdVirtualDiskFactory _vhdVirtualDiskFactory;

        public WindowsAzureVirtualMachineFactory(IVhdVirtualDiskFactory vhdVirtualDiskFactory)
        {
            _vhdVirtualDiskFactory = vhdVirtualDiskFactory;
        }

        /// <summary>
        /// Only the container's existence is checked before wrapping it; no disk blobs are
        /// inspected here.
        /// </summary>
        public IVirtualMachine Attach(IWindowsAzureVirtualMachineLocation location, VirtualMachineParameters parameters, ICommonMetadata metadata, WindowsAzureResourceManagerCredentials credentials, CancellationToken cancellationToken)
        {
            var blobContainer = GetContainerReference(credentials, location.DisksLocation.ContainerName);
            if (blobContainer.Exists(requestOptions: null, operationContext: null))
            {
                return new WindowsAzureVirtualMachine(blobContainer, location, parameters, _vhdVirtualDiskFactory, metadata, true);
            }

            // The message is filled with the location's description so the failing target can be
            // identified.
            throw new InvalidOperationException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.CannotAttachToVirtualMachine, location.Description));
        }

        public IVirtualMachine Create(IWindowsAzureVirtualMachineLocation location, VirtualMachineParameters parameters, ICommonMetadata metadata, WindowsAzureResourceManagerCredentials credentials, CancellationToken cancellationToken)
        {
            var blobContainer = GetContainerReference(credentials, location.DisksLocation.ContainerName);

            if (!blobContainer.Exists())
            {
                // Public access Off means blobs can be read only with account credentials; the
                // null request options and operation context leave the client defaults in place.
                blobContainer.Create(Microsoft.WindowsAzure.Storage.Blob.BlobContainerPublicAccessType.Off, null, null);
            }

            return new WindowsAzureVirtualMachine(blobContainer, location, parameters, _vhdVirtualDiskFactory, metadata, false);
        }

        private static Microsoft.WindowsAzure.Storage.Blob.CloudBlobContainer GetContainerReference(WindowsAzureCredentials credentials, string containerName)
        {
            // Each call builds a new client from protocol, account name, key and any blob endpoint
            // given in place of the public one; nothing is cached between calls.
            return CloudBlobClientGenerator.Create(credentials.Protocol, credentials.AccountName, credentials.AccountKey, credentials.ServiceEndpoint).GetContainerReference(containerName);
        }
    }
}
