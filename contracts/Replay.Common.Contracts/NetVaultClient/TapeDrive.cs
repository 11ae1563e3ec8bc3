/*
 * Holds one drive in a bay: the bay and drive identity, the block size, the loaded media's
 * identity and label, whether media is present, and the drive's status.
 */
namespace Replay.Common.Contracts.NetVaultClient
{
    /// <summary>
    /// A drive in a bay of a tape device.
    /// </summary>
    public class TapeDrive
    {
        public string Bay { get; set; }

        public string BayId { get; set; }

        public int BlockSize { get; set; }

        public string DriveId { get; set; }

        public string DriveName { get; set; }

        public string MediaId { get; set; }

        public string MediaLabel { get; set; }

        public string MediaName { get; set; }

        public bool MediaPresent { get; set; }

        public DeviceStatus Status { get; set; }
    }
}
