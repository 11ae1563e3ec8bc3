/*
 * Tells the attach call which layout of its parameters to read.
 */
namespace Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi
{
    public enum AttachVirtualDiskVersion : uint
    {
        AttachVirtualDiskVersion1 = 1,
    }
}
