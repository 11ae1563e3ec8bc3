/*
 * The kind of Windows installation. It is one byte, matching the native size of wProductType.
 */
namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    /// <summary>
    /// OSVERSIONINFOEX.wProductType.
    /// </summary>
    public enum ProductType : byte
    {
        VER_NT_WORKSTATION = 1,
        VER_NT_DOMAIN_CONTROLLER = 2,
        VER_NT_SERVER = 3
    }
}
