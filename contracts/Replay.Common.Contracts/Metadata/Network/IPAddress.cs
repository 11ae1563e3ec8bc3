namespace Replay.Common.Contracts.Metadata.Network
{
    /// <summary>
    /// An address of the machine, in text: the address and its family's name
    /// (System.Net.Sockets.AddressFamily, "InterNetwork" for IPv4).
    /// </summary>
    public class IPAddress
    {
        public string Address { get; set; }

        public string AddressFamily { get; set; }
    }
}
