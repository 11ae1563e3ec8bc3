/*
 * Flags for detaching a virtual disk; only the empty value is defined.
 */
using System;

namespace Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi
{
    [Flags]
    public enum DetachVirtualDiskFlags : uint
    {
        None = 0,
    }
}
