namespace Replay.Common.Contracts.Metadata.Sql
{
    /// <summary>
    /// Credentials of one SQL Server instance. With UseDefaultCredentials the user name and
    /// password are taken from the machine's default credentials.
    /// </summary>
    public class InstanceCredentials : BaseCredentials
    {
        public string InstanceName { get; set; }

        public bool UseWindowsAuthentication { get; set; }

        public bool UseDefaultCredentials { get; set; }
    }
}
