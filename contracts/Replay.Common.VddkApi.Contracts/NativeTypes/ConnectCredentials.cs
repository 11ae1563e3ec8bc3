namespace Replay.Common.VddkApi.Contracts.NativeTypes
{
    /// <summary>
    /// The creds union of VixDiskLibConnectParams; UID holds a user name and password.
    /// </summary>
    public class ConnectCredentials
    {
        public ConnectCredentials()
        {
            UID = new UserPasswordCredentials();
        }

        public UserPasswordCredentials UID { get; set; }
    }
}
