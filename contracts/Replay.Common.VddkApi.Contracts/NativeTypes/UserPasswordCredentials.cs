/*
 * User name and password carried in ConnectCredentials.UID for a library connection.
 */
namespace Replay.Common.VddkApi.Contracts.NativeTypes
{
    /// <summary>
    /// VixDiskLibUidPasswdCreds.
    /// </summary>
    public class UserPasswordCredentials
    {
        public string UserName { get; set; }

        public string Password { get; set; }
    }
}
