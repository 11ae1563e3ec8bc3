namespace Replay.Common.Contracts.Metadata.Oracle
{
    /// <summary>
    /// An Oracle home found in the registry, with its instances.
    /// </summary>
    public class OracleHomeSummary
    {
        public string Name { get; set; }

        public string DatabaseEdition { get; set; }

        public string BasePath { get; set; }

        public string HomePath { get; set; }

        public bool IsTnsListenerRunning { get; set; }

        public OracleInstanceSummaryCollection Instances { get; set; }
    }
}
