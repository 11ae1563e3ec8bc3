namespace Replay.Common.Contracts.Metadata.Network
{
    /// <summary>
    /// A network adapter of a machine: its kind and the network it is connected to.
    /// </summary>
    public class NetworkAdapter
    {
        public string AdapterType { get; set; }

        public string ConnectionName { get; set; }
    }
}
