using System;

namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    /// <summary>
    /// dwDesiredAccess of WIMCreateFile: query access is zero, WIM_GENERIC_READ lets images be
    /// loaded, WIM_GENERIC_MOUNT lets them be mounted or applied.
    /// </summary>
    [Flags]
    public enum WimDesiredAccess : uint
    {
        Queryimage = 0,
        Loadimage = 0x80000000,
        Mountimage = 0x20000000,
    }
}
