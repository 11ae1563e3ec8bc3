namespace Replay.Common.Contracts.Metadata.Storage
{
    /// <summary>
    /// The bus a disk hangs on, numbered as STORAGE_BUS_TYPE (and VDS_STORAGE_BUS_TYPE) number it.
    /// The virtual machine targets' spellings (Ide, SAS, Fc, NVMe) are the same values.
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
        Ide = Ata,
        SAS = Sas,
        Fc = Fibre,
        NVMe = Nvme,
        SCSI = Scsi,
        ATAPI = Atapi,
        ATA = Ata,
        IDE = Ata,

        /// <summary>No bus asked for: the caller picks one.</summary>
        Auto = -1
    }
}
