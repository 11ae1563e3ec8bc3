/*
 * Flags for resizing a virtual disk; only the empty value is defined.
 */
using System;

namespace Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi
{
    [Flags]
    public enum ResizeVirtualDiskFlags : uint
    {
        None = 0,
    }
}
