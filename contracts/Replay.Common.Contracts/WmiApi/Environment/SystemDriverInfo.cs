/*
 * Holds one Win32_SystemDriver row as GetInstalledDrivers returns it; State, StartMode,
 * ErrorControl and ServiceType use the Services namespace enums, while ExitCode stays a raw uint.
 */
using Replay.Common.Contracts.WmiApi.Services;

namespace Replay.Common.Contracts.WmiApi.Environment
{
    /// <summary>
    /// A Win32_SystemDriver row.
    /// </summary>
    public class SystemDriverInfo
    {
        public string Name { get; set; }

        public string PathName { get; set; }

        public string Description { get; set; }

        public string DisplayName { get; set; }

        /// <summary>
        /// Started is a separate bool kept beside State; neither is derived from the other.
        /// </summary>
        public bool Started { get; set; }

        public string StartName { get; set; }

        public State State { get; set; }

        public StartMode StartMode { get; set; }

        public bool AcceptPause { get; set; }

        public bool AcceptStop { get; set; }

        public ErrorControl ErrorControl { get; set; }

        public uint ExitCode { get; set; }

        public ServiceType ServiceType { get; set; }
    }
}
