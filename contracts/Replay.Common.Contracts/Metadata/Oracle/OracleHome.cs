namespace Replay.Common.Contracts.Metadata.Oracle
{
    /// <summary>
    /// An Oracle home with the full metadata of its instances.
    /// </summary>
    public class OracleHome
    {
        public string Name { get; set; }

        public string DatabaseEdition { get; set; }

        public string BasePath { get; set; }

        public string HomePath { get; set; }

        public OracleInstanceCollection Instances { get; set; }
    }
}
