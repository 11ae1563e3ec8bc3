namespace Replay.Common.Contracts.WmiApi.Services
{
    /// <summary>
    /// A Win32_Service row.
    /// </summary>
    public class ServiceInfo
    {
        public string Name { get; set; }

        public uint ProcessId { get; set; }

        public string PathName { get; set; }

        public string Description { get; set; }

        public string DisplayName { get; set; }

        public bool Started { get; set; }

        public string StartName { get; set; }

        public State State { get; set; }

        public StartMode StartMode { get; set; }
    }
}
