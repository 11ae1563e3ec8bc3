namespace Replay.Common.Implementation.Win32Api.NativeTypes
{
    using System;

    /// <summary>
    /// FILE_SHARE_* modes of CreateFile.
    /// </summary>
    [Flags]
    public enum FileShare : uint
    {
        Read = 0x1,

        Write = 0x2,

        Delete = 0x4,
    }
}
