/*
 * The current service state in ServiceStatus. These are plain values, not flags, so exactly one
 * applies.
 */
namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    /// <summary>
    /// SERVICE_STATUS.dwCurrentState values.
    /// </summary>
    public enum ServiceState
    {
        Stopped = 0x00000001,
        StartPending = 0x00000002,
        StopPending = 0x00000003,
        Running = 0x00000004
    }
}
