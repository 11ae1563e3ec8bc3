/*
 * Flags for mirroring a virtual disk; only the empty value is defined.
 */
using System;

namespace Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi
{
    [Flags]
    public enum MirrorVirtualDiskFlags : uint
    {
        None = 0,
    }
}
