/*
 * Chooses between the RWDepth layout and the read-only or info-only layout.
 */
namespace Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi
{
    public enum OpenVirtualDiskVersion : uint
    {
        Version1 = 1,
        Version2 = 2,
    }
}
