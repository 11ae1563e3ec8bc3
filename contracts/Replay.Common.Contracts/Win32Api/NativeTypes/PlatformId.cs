/*
 * The platform family in the version info; NT-based systems report 2.
 */
namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    /// <summary>
    /// OSVERSIONINFOEX.dwPlatformId (VER_PLATFORM_*).
    /// </summary>
    public enum PlatformId : uint
    {
        Win32s = 0,
        Windows = 1,
        NT = 2
    }
}
