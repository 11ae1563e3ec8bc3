namespace Replay.Common.Contracts.NetworkScanner
{
    /// <summary>
    /// Finds the computers of the local network.
    /// </summary>
    public interface INetworkScannerService
    {
        ComputerInfoCollection ScanNetwork();

        string GetIpAddressByHostName(string hostName);

        string GetHostNameByIpAddress(string address);
    }
}
