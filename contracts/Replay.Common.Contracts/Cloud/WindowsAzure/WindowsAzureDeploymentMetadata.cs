/*
 * A deployment's state: name, slot, status, whether it is locked, and its virtual network.
 */
namespace Replay.Common.Contracts.Cloud.WindowsAzure
{
    public class WindowsAzureDeploymentMetadata
    {
        public string Name { get; set; }

        public string Slot { get; set; }

        public string Status { get; set; }

        public bool IsLocked { get; set; }

        public string VirtualNetwork { get; set; }
    }
}
