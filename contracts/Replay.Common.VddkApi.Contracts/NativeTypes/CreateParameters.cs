namespace Replay.Common.VddkApi.Contracts.NativeTypes
{
    /// <summary>
    /// VixDiskLibCreateParams; the capacity is in 512-byte sectors.
    /// </summary>
    public class CreateParameters
    {
        public DiskType DiskType { get; set; }

        public AdapterType AdapterType { get; set; }

        public HardwareVersion HardwareVersion { get; set; }

        public ulong CapacityInSectors { get; set; }
    }
}
