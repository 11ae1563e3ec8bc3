/*
 * Holds one tape library, a set of standalone drives, or a device that can be added, together with
 * its identity, counts and status. The drives in its bays hang off it.
 */
using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.NetVaultClient
{
    /// <summary>
    /// A tape library, the standalone drives, or a device available to be added.
    /// </summary>
    public class TapeDevice
    {
        public TapeDevice()
        {
            // Drives is created here and has a private setter, so it is never null; callers add to
            // this collection rather than replacing it.
            Drives = new Collection<TapeDrive>();
        }

        public string LibraryId { get; set; }

        public string Path { get; set; }

        public string DisplayName { get; set; }

        public TapeDeviceClass DeviceClass { get; set; }

        public string DeviceName { get; set; }

        public string Product { get; set; }

        public string SerialNumber { get; set; }

        public string Vendor { get; set; }

        public int DriveCount { get; set; }

        public int SlotCount { get; set; }

        public DeviceStatus Status { get; set; }

        public Collection<TapeDrive> Drives { get; private set; }
    }
}
