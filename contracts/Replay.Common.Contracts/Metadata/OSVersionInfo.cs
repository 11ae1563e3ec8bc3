using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Win32Api.NativeTypes;

namespace Replay.Common.Contracts.Metadata
{
    /// <summary>
    /// A machine's operating system version, as the family it belongs to, with the raw version
    /// record it was told from (empty where none was read).
    /// </summary>
    public class OSVersionInfo
    {
        public OperatingSystemFamily OsFamily { get; set; }

        public OSVersionInfoEx NativeVersionInfo { get; set; }
    }
}
