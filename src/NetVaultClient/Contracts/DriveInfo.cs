/*
 * Describes one drive: its bay, block size, compression, id, machine and name, its library, and
 * the media it holds with that media's barcode, label, name, presence and numeric status.
 */
using Newtonsoft.Json;
using Replay.Common.Contracts.NetVaultClient;

namespace Replay.Common.Implementation.NetVaultClient.Contracts
{
    public class DriveInfo
    {
        public string Barcode { get; set; }

        public string Bay { get; set; }

        public string BayId { get; set; }

        public int BlockSize { get; set; }

        public string Compression { get; set; }

        public string DriveId { get; set; }

        public string DriveMachine { get; set; }

        public string DriveName { get; set; }

        public string LibraryName { get; set; }

        /// <summary>
        /// Pins the serialized name to MediaID, so it is written in that casing rather than as
        /// MediaId.
        /// </summary>
        [JsonProperty("MediaID")]
        public string MediaId { get; set; }

        public string MediaLabel { get; set; }

        public string MediaName { get; set; }

        public bool MediaPresent { get; set; }

        public int MediaStatus { get; set; }

        public string Product { get; set; }

        public DeviceStatus Status { get; set; }

        public bool LibDrive { get; set; }
    }
}
