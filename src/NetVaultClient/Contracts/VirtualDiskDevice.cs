/*
 * Describes a virtual disk device by path, name, barcode prefix, media capacity in GB and machine.
 */
namespace Replay.Common.Implementation.NetVaultClient.Contracts
{
    public class VirtualDiskDevice
    {
        public string Path { get; set; }

        public string Name { get; set; }

        public string BarcodePrefix { get; set; }

        public int MediaCapacityGB { get; set; }

        public string Machine { get; set; }
    }
}
