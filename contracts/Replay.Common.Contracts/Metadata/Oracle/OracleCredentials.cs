namespace Replay.Common.Contracts.Metadata.Oracle
{
    /// <summary>
    /// The credentials of the Oracle instances of a host.
    /// </summary>
    public class OracleCredentials
    {
        public InstanceCredentialsCollection InstancesCredentials { get; set; }
    }
}
