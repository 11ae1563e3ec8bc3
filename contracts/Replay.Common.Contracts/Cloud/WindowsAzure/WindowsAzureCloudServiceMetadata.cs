/*
 * A cloud service by name, with the virtual machine sizes it accepts.
 */
using Replay.Common.Contracts.CollectionDataContracts;

namespace Replay.Common.Contracts.Cloud.WindowsAzure
{
    public class WindowsAzureCloudServiceMetadata
    {
        public string Name { get; set; }

        public StringCollection AvailableVirtualMachineSizes { get; set; }
    }
}
