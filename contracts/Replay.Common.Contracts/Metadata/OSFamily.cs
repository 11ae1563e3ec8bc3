using Replay.Common.Contracts.Metadata.System;

namespace Replay.Common.Contracts.Metadata
{
    /// <summary>
    /// The short names older code compares an OSVersionInfo's family with
    /// (OsFamily &lt; OSFamily.WinXP); each is the OperatingSystemFamily it names.
    /// </summary>
    public static class OSFamily
    {
        public const OperatingSystemFamily WinXP = OperatingSystemFamily.WindowsXP;
    }
}
