/*
 * A virtual disk device that also has drive and slot counts.
 */
namespace Replay.Common.Implementation.NetVaultClient.Contracts
{
    public class VirtualTapeLibrary : VirtualDiskDevice
    {
        public int DriveCount { get; set; }

        public int SlotCount { get; set; }
    }
}
