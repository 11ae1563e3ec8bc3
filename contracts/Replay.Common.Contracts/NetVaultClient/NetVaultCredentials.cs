namespace Replay.Common.Contracts.NetVaultClient
{
    /// <summary>
    /// Logon of the NetVault Backup server on this machine: the client always calls
    /// localhost, on <see cref="Port"/>, over HTTPS when <see cref="UseSecureConnection"/> is set.
    /// </summary>
    public class NetVaultCredentials
    {
        public string UserName { get; set; }

        public string Password { get; set; }

        public int Port { get; set; }

        public bool UseSecureConnection { get; set; }
    }
}
