namespace Replay.Common.SSHClient
{
    /// <summary>
    /// Where and as whom an SSH session logs in; Timeout in seconds.
    /// </summary>
    public class SshSessionParameters
    {
        public string Host { get; set; }

        public uint Port { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public uint Timeout { get; set; }
    }
}
