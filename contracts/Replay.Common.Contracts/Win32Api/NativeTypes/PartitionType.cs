namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    /// <summary>
    /// MBR partition type byte (PARTITION_* of ntdddisk.h and the common vendor codes). Where the
    /// code spells one code several ways, the spellings are aliases. Types a GPT partition maps to
    /// (GptPartitionTypeConverter) reuse the MBR code of the same use.
    /// </summary>
    public enum PartitionType : byte
    {
        Empty = 0x00,
        Fat16 = 0x04,
        Extended = 0x05,
        Huge = 0x06,
        Ntfs = 0x07,
        Fat32 = 0x0B,
        ExtendedX13 = 0x0F,
        /// <summary>0x12: the EISA configuration code, which Dell also gives its FAT32 utility partition.</summary>
        DellUtilityFat32 = 0x12,
        MsftRecovery = 0x27,
        PARTITION_LDM = 0x42,
        PartitionNTFT = 0x80,
        LinuxSwap = 0x82,
        Linux = 0x83,
        HIBERNATION = 0x84,
        PartitionLinuxLvm = 0x8E,
        DellUtilityFat16 = 0xDE,
        LinuxLuks = 0xE8,
        PartitionSystem = 0xEF,
        LinuxRaid = 0xFD,
        ExtendedChs = Extended,
        ExtendedPartition = Extended,
        ExtendedPartitionWithLba = ExtendedX13,
        /// <summary>0x0F: an extended partition addressed by LBA only, its CHS fields not valid.</summary>
        InvalidExtended = ExtendedX13,
        WindowsRecovery = MsftRecovery,
        GptRecoveryPartition = MsftRecovery,
        PartitionLdmData = PARTITION_LDM,
        /// <summary>No type known (a volume that is not on one partition): the unused-entry code.</summary>
        Unknown = Empty
    }
}
