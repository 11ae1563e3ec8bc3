/*
 * Tells a tape library apart from a set of standalone drives.
 */
namespace Replay.Common.Contracts.NetVaultClient
{
    public enum TapeDeviceClass
    {
        TapeLibrary = 0,
        Standalone = 1
    }
}
