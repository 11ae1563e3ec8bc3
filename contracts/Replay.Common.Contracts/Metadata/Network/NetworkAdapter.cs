namespace Replay.Common.Contracts.Metadata.Network
{
    /// <summary>
    /// A network adapter of a machine.
    /// </summary>
    public class NetworkAdapter
    {
        public string AdapterType { get; set; }

        public string Description { get; set; }

        public string ProductName { get; set; }

        public string MacAddress { get; set; }

        public bool IsEnabled { get; set; }

        /// <summary>Bits per second.</summary>
        public long Speed { get; set; }

        /// <summary>The network (connection) the adapter is attached to.</summary>
        public string ConnectionName { get; set; }
    }
}
