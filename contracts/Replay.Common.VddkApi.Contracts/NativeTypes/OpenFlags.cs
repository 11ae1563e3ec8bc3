using System;

namespace Replay.Common.VddkApi.Contracts.NativeTypes
{
    /// <summary>
    /// VIXDISKLIB_FLAG_OPEN_*; None and Normal both open for reading and writing.
    /// </summary>
    [Flags]
    public enum OpenFlags
    {
        None = 0,
        Normal = 0,
        ReadOnly = 4
    }
}
