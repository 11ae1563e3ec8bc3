namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// A server of the browse list (SERVER_INFO_101).
    /// </summary>
    public class ServerInfo
    {
        public string ServerName { get; set; }

        /// <summary>The SV_TYPE_* flags.</summary>
        public uint Type { get; set; }
    }
}
