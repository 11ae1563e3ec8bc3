/*
 * Describes a storage device by name, type, product, serial number, vendor, machine and library
 * name. Its drive, port and slot counts arrive on the wire as NumDrives, NumPorts and NumSlots.
 */
using Newtonsoft.Json;

namespace Replay.Common.Implementation.NetVaultClient.Contracts
{
    public class StorageDevice
    {
        public string DeviceName { get; set; }

        public string DeviceType { get; set; }

        public string Product { get; set; }

        public string SerialNumber { get; set; }

        public string Vendor { get; set; }

        [JsonProperty("NumDrives")]
        public int DriveCount { get; set; }

        [JsonProperty("NumPorts")]
        public int PortCount { get; set; }

        [JsonProperty("NumSlots")]
        public int SlotCount { get; set; }

        public string MachineName { get; set; }

        public string LibraryName { get; set; }
    }
}
