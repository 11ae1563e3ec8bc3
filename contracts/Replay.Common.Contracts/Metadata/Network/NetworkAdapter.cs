using Replay.Common.Contracts.CollectionDataContracts;

namespace Replay.Common.Contracts.Metadata.Network
{
    /// <summary>
    /// A network adapter: its connection name, description, MAC address, speed in bits per
    /// second, state and addresses (text).
    /// </summary>
    public class NetworkAdapter
    {
        public string ConnectionName { get; set; }

        public string Description { get; set; }

        public string AdapterType { get; set; }

        public string ProductName { get; set; }

        public string MacAddress { get; set; }

        public long Speed { get; set; }

        public bool IsEnabled { get; set; }

        public NetworkConnectionStatus Status { get; set; }

        public StringCollection IPAddresses { get; set; } = new StringCollection();
    }
}
