namespace Replay.Common.Contracts.WmiApi.BootConfiguration
{
    /// <summary>
    /// BCD device types, as the BcdObject device methods number them.
    /// </summary>
    public enum BcdDeviceType : uint
    {
        BootDevice = 1,
        PartitionDevice = 2,
        FileDevice = 3,
        RamdiskDevice = 4,
        UnknownDevice = 5
    }
}
