namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// The controller a virtual disk is attached to. ScsiFreeOnly: a SCSI controller that still
    /// has a free location, without adding a controller.
    /// </summary>
    public enum VirtualMachineStorageController
    {
        Ide,
        Scsi,
        ScsiFreeOnly
    }
}
