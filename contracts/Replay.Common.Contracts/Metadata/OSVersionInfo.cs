using Replay.Common.Contracts.Metadata.System;

namespace Replay.Common.Contracts.Metadata
{
    /// <summary>
    /// The operating system a machine runs.
    /// </summary>
    public class OSVersionInfo
    {
        public OperatingSystemFamily OsFamily { get; set; }
    }
}
