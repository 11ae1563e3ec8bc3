namespace Replay.Common.Contracts.WmiApi.Services
{
    /// <summary>
    /// A Win32_Process row.
    /// </summary>
    public class ProcessInfo
    {
        public string Name { get; set; }

        public uint ProcessId { get; set; }

        public string CommandLine { get; set; }
    }
}
