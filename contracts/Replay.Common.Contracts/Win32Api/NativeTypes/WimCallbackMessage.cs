namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    /// <summary>
    /// WIM_MSG_* message ids of wimgapi.h (WIM_MSG = WM_APP + 0x1476).
    /// </summary>
    public enum WimCallbackMessage : uint
    {
        Progress = 0x9478,
    }
}
