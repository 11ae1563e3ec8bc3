namespace Replay.Common.Contracts.Metadata.Oracle
{
    /// <summary>
    /// The Oracle instances whose databases lie on one volume.
    /// </summary>
    public class OracleComponents
    {
        public OracleInstanceCollection Instances { get; set; }
    }
}
