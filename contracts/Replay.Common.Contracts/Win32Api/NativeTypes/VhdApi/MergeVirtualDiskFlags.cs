/*
 * Flags for merging virtual disk layers; only the empty value is defined.
 */
using System;

namespace Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi
{
    [Flags]
    public enum MergeVirtualDiskFlags : uint
    {
        None = 0,
    }
}
