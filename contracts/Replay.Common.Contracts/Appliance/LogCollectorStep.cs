namespace Replay.Common.Contracts.Appliance
{
    /// <summary>
    /// The steps of the appliance log collection, named in its error log.
    /// </summary>
    public enum LogCollectorStep
    {
        CollectRegistry,
        CollectServices,
        CollectTorritixSystemFiles,
        CollectCoreLogs,
        CollectApplianceApplicationLogs,
        CollectVdsLogs,
        CollectBmrLogs,
        CollectSystemEventLogs,
        CollectPercLogs,
        CollectInstalledPrograms
    }
}
