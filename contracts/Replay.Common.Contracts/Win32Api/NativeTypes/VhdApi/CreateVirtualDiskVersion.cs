/*
 * Tells the create call which parameters struct the caller passes.
 */
namespace Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi
{
    public enum CreateVirtualDiskVersion : uint
    {
        CreateVirtualDiskVersion1 = 1,
        CreateVirtualDiskVersion2 = 2,
    }
}
