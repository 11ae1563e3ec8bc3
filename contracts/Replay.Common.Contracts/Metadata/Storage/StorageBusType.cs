namespace Replay.Common.Contracts.Metadata.Storage
{
    /// <summary>
    /// The bus a disk hangs on, numbered as STORAGE_BUS_TYPE (and VDS_STORAGE_BUS_TYPE) number it.
    /// </summary>
    public enum StorageBusType
    {
        Unknown = 0,
        Scsi = 1,
        Atapi = 2,
        Ata = 3,
        Ieee1394 = 4,
        Ssa = 5,
        Fibre = 6,
        Usb = 7,
        Raid = 8,
        IScsi = 9,
        Sas = 10,
        Sata = 11,
        Sd = 12,
        Mmc = 13,
        Virtual = 14,
        FileBackedVirtual = 15,
        Spaces = 16,
        Nvme = 17,

        // Other spellings of the bus types above; IDE disks are ATA disks.
        SCSI = Scsi,
        ATAPI = Atapi,
        ATA = Ata,
        IDE = Ata,
        SAS = Sas,
        NVMe = Nvme,

        /// <summary>No bus asked for: the caller picks one.</summary>
        Auto = -1
    }
}
