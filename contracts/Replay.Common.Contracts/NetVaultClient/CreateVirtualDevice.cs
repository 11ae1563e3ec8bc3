namespace Replay.Common.Contracts.NetVaultClient
{
    /// <summary>
    /// A virtual disk device to create on this machine.
    /// </summary>
    public class CreateVirtualDevice
    {
        public string DisplayName { get; set; }

        public string Location { get; set; }

        public string BarcodePrefix { get; set; }

        public int CapacityInGB { get; set; }
    }
}
