namespace Replay.Common.Contracts.WmiApi.Environment
{
    /// <summary>
    /// The Win32_OperatingSystem values that identify a Windows release.
    /// </summary>
    public class OSInfo
    {
        public string Caption { get; set; }

        public string Version { get; set; }

        public ushort ServicePackMajor { get; set; }

        /// <summary>
        /// 1 workstation, 2 domain controller, 3 server.
        /// </summary>
        public uint ProductType { get; set; }
    }
}
