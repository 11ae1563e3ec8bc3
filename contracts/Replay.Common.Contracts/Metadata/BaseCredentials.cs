namespace Replay.Common.Contracts.Metadata
{
    /// <summary>
    /// A user name and its password in clear text.
    /// </summary>
    public class BaseCredentials
    {
        public string UserName { get; set; }

        public string PasswordDecrypted { get; set; }
    }
}
