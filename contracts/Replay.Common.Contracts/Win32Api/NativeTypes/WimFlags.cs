using System;

namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    /// <summary>
    /// dwFlagsAndAttributes of WIMCreateFile.
    /// </summary>
    [Flags]
    public enum WimFlags : uint
    {
        None = 0,
    }
}
