namespace Replay.Common.Contracts.NetworkScanner
{
    /// <summary>
    /// Keeps the last network scan result in memory and refreshes it.
    /// </summary>
    public interface INetworkScannerCacheService
    {
        ComputerInfoCollection CachedNetworkScanningResult { get; }

        void StartCaching();

        void StopCaching();
    }
}
