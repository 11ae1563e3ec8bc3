using Replay.Common.Contracts.Metadata.System;

namespace Replay.Common.Contracts.Metadata
{
    /// <summary>
    /// A machine's operating system version, as the family it belongs to.
    /// </summary>
    public class OSVersionInfo
    {
        public OperatingSystemFamily OsFamily { get; set; }
    }
}
