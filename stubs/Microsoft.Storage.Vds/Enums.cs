// Stand-in for the enumerations of Microsoft.Storage.Vds.dll, the managed interop library over the
// Windows Virtual Disk Service (VDS). Values are the VDS_* constants of vds.h.
using System;

namespace Microsoft.Storage.Vds
{
    /// <summary>VDS_PARTITION_STYLE.</summary>
    public enum PartitionStyle
    {
        Unknown = 0,
        Mbr = 1,
        Gpt = 2
    }

    /// <summary>VDS_DISK_STATUS.</summary>
    public enum DiskStatus
    {
        Unknown = 0,
        Online = 1,
        NotReady = 2,
        NoMedia = 3,
        Offline = 4,
        Failed = 5,
        Missing = 6
    }

    /// <summary>VDS_DISK_FLAG.</summary>
    [Flags]
    public enum DiskFlags : uint
    {
        /// <summary>
        /// Only some VDS_DISK_FLAG bits are named here; the VDS set has others as well, such as the
        /// hot spare and page file flags.
        /// </summary>
        None = 0,
        ReadOnly = 0x40,
        SystemDisk = 0x80,
        BootDisk = 0x100,
        Dynamic = 0x2000
    }

    /// <summary>VDS_DISK_EXTENT_TYPE.</summary>
    public enum DiskExtentType
    {
        Unknown = 0,
        Free = 1,
        Data = 2,
        Oem = 3,
        Esp = 4,
        Msr = 5,
        Ldm = 6,
        Cluster = 7,
        Unusable = 0x7fff
    }

    /// <summary>VDS_STORAGE_BUS_TYPE.</summary>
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
        Nvme = 17
    }

    /// <summary>VDS_FILE_SYSTEM_TYPE. The other spellings are aliases the callers use.</summary>
    public enum FileSystemType
    {
        Unknown = 0,
        Raw = 1,
        Fat = 2,
        Fat32 = 3,
        Ntfs = 4,
        Cdfs = 5,
        Udf = 6,
        ExFat = 7,
        CsvFs = 8,
        ReFS = 9,
        /// <summary>
        /// Each alias shares its value with a VDS name, so ToString or Enum.GetName on such a value
        /// may give either spelling.
        /// </summary>
        FAT = Fat,
        FAT32 = Fat32,
        NTFS = Ntfs,
        ReFs = ReFS,
        Refs = ReFS
    }

    /// <summary>VDS_VOLUME_FLAG.</summary>
    [Flags]
    public enum VolumeFlags : uint
    {
        None = 0,
        SystemVolume = 0x1,
        BootVolume = 0x2,
        Active = 0x4,
        ReadOnly = 0x8,
        Hidden = 0x10
    }

    /// <summary>VDS_VOLUME_TYPE.</summary>
    public enum VolumeType
    {
        Unknown = 0,
        Simple = 10,
        Span = 11,
        Stripe = 12,
        Mirror = 13,
        Parity = 14
    }

    /// <summary>VDS_VOLUME_STATUS.</summary>
    public enum VolumeStatus
    {
        Unknown = 0,
        Online = 1,
        NoMedia = 3,
        Offline = 4,
        Failed = 5
    }

    /// <summary>VDS_PACK_STATUS.</summary>
    public enum PackStatus
    {
        Unknown = 0,
        Online = 1,
        Offline = 4
    }

    /// <summary>VDS_PROVIDER_FLAG.</summary>
    [Flags]
    public enum ProviderFlags : uint
    {
        None = 0,
        Dynamic = 0x1
    }
}
