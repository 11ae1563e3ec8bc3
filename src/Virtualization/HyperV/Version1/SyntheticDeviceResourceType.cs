namespace Replay.Common.Implementation.Virtualization.HyperV.Version1
{
    /// <summary>
    /// ResourceType of the Hyper-V v1 resource allocation setting data (root\virtualization):
    /// IDE controller, SCSI controller, network adapter, DVD drive, storage extent (a VHD or ISO
    /// image in a drive) and disk drive.
    /// </summary>
    public enum SyntheticDeviceResourceType : ushort
    {
        IdeController = 5,
        Controller = 6,
        NetworkAdapter = 10,
        DvdDrive = 16,
        IsoImage = 21,
        Disk = 22
    }
}
