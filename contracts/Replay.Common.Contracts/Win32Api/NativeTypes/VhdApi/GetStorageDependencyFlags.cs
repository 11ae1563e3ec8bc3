/*
 * Flags for the storage dependency query; only the empty value is defined.
 */
using System;

namespace Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi
{
    [Flags]
    public enum GetStorageDependencyFlags : uint
    {
        None = 0,
    }
}
