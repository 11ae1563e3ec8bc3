namespace Replay.Common.Contracts.NetVaultClient
{
    /// <summary>
    /// A virtual tape library to create on this machine.
    /// </summary>
    public class CreateVirtualTape
    {
        public string DisplayName { get; set; }

        public string Location { get; set; }

        public string BarcodePrefix { get; set; }

        public int DriveCount { get; set; }

        public int SlotCount { get; set; }

        /// <summary>
        /// Capacity of one piece of media, in gigabytes.
        /// </summary>
        public int MediaCapacity { get; set; }
    }
}
