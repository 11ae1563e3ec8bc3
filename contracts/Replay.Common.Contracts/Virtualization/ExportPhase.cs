namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// The phase of a volume's export.
    /// </summary>
    public enum ExportPhase
    {
        Exporting,
        PostProcessing
    }
}
