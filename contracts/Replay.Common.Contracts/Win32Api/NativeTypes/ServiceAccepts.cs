/*
 * The controls a service tells the service manager it accepts; the values combine bitwise.
 */
using System;

namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    /// <summary>
    /// SERVICE_STATUS.dwControlsAccepted flags.
    /// </summary>
    [Flags]
    public enum ServiceAccepts
    {
        Stop = 0x00000001,
        PreShutdown = 0x00000100
    }
}
