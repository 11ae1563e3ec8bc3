namespace Replay.Common.Contracts.Appliance
{
    public interface IApplianceLogsCollector
    {
        /// <summary>
        /// Collects the appliance's logs into a zip file in <paramref name="destinationPath"/>.
        /// </summary>
        void CollectApplianceLogs(string destinationPath);
    }
}
