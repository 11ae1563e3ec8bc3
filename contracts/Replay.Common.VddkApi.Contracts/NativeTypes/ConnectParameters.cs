namespace Replay.Common.VddkApi.Contracts.NativeTypes
{
    /// <summary>
    /// VixDiskLibConnectParams: the server (none for local files), its certificate thumbprint, the
    /// virtual machine (VmxSpec, e.g. "moref=vm-42") and the credentials.
    /// </summary>
    public class ConnectParameters
    {
        public ConnectParameters()
        {
            Credentials = new ConnectCredentials();
        }

        public string ServerName { get; set; }

        public string ThumbPrint { get; set; }

        public string VmxSpec { get; set; }

        public uint Port { get; set; }

        public CredentialType CredentialType { get; set; }

        public ConnectCredentials Credentials { get; set; }
    }
}
