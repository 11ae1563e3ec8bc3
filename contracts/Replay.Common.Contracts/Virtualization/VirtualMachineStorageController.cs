namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// The controller a virtual disk is attached to. ScsiFreeOnly: a SCSI controller that still
    /// has a free location, without adding a controller. A VirtualBox machine's controllers: IDE,
    /// LSI Logic SCSI (Lsi), SATA, LSI Logic SAS and NVMe; Unknown, none chosen.
    /// </summary>
    public enum VirtualMachineStorageController
    {
        Ide,
        Scsi,
        Lsi = Scsi,
        ScsiFreeOnly,
        Sata,
        LsiSas,
        Nvme,
        Unknown
    }
}
