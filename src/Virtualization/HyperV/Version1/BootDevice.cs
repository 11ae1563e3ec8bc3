namespace Replay.Common.Implementation.Virtualization.HyperV.Version1
{
    /// <summary>
    /// Boot devices of a Hyper-V v1 machine (Msvm_VirtualSystemSettingData.BootOrder,
    /// root\virtualization): floppy, CD/DVD, IDE hard drive, legacy network adapter (PXE).
    /// </summary>
    public enum BootDevice : ushort
    {
        StorageExtension = 0,
        DvdDrive = 1,
        IdeEmulatedHardDrive = 2,
        IntelLightWeightClient = 3
    }
}
