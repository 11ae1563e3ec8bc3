using System;

namespace Replay.Common.Implementation.Storage
{
    /// <summary>
    /// Guid parsing ignores case, so the mixed-case literals below compare equal to any spelling of
    /// the same value.
    /// </summary>
    public static class GptPartitionType
    {
        /// <summary>
        /// Bit 0 is the platform-required flag defined for every partition type. Bits 60 to 63
        /// below are the type-specific flags Windows defines for basic data partitions. All are
        /// masks against the 64-bit Attributes field.
        /// </summary>
        public const UInt64 GptAttributePlatformRequired = 0x0000000000000001;
        public const UInt64 GptBasicDataAttributeNoDriveLetter = 0x8000000000000000;
        public const UInt64 GptBasicDataAttributeHidden = 0x4000000000000000;
        public const UInt64 GptBasicDataAttributeShadowCopy = 0x2000000000000000;
        public const UInt64 GptBasicDataAttributeReadOnly = 0x1000000000000000;


        //reference: http://en.wikipedia.org/wiki/GUID_Partition_Table
        /// Basic data
        public static readonly Guid PartitionBasicData = new Guid("ebd0a0a2-b9e5-4433-87c0-68b6b72699c7");
        /// Linux file system data
        public static readonly Guid PartitionLinuxFileSystemData = new Guid("0fc63daf-8483-4772-8e79-3d69d8477de4");
        /// Linux swap
        public static readonly Guid PartitionLinuxSwap = new Guid("0657fd6d-a4ab-43c4-84e5-0933c84b4f4f");
        /// Unused entry - The unused entries on the partition table should have GUID 00000000-0000-0000-0000-000000000000
        public static readonly Guid PartitionEntryUnused = new Guid("00000000-0000-0000-0000-000000000000");
        /// EFI System
        public static readonly Guid PartitionSystem = new Guid("c12a7328-f81f-11d2-ba4b-00a0c93ec93b");
        /// Partition containing the BIOS boot loader for BIOS systems that boot from GPT-partitioned disks
        public static readonly Guid PartitionBiosBoot = new Guid("21686148-6449-6E6F-744E-656564454649");
        /// MS Reserved
        public static readonly Guid PartitionMsftReserved = new Guid("e3c9e316-0b5c-4db8-817d-f92df00215ae");
        /// Recovery Partition
        public static readonly Guid PartitionRecovery = new Guid("de94bba4-06d1-4d40-a16a-bfd50179d6ac");
        /// LDM metadata partition
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Ldm", Justification = "Ldm is correct")]
        public static readonly Guid PartitionLdmMetadata = new Guid("5808c8aa-7e8f-42e0-85d2-e1e90434cfb3");
        /// LDM data partition
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Ldm", Justification = "Ldm is correct")]
        public static readonly Guid PartitionLdmData = new Guid("af9b60a0-1431-4f62-bc68-3311714a69ad");
        /// Microsoft Recovery Partition
        public static readonly Guid PartitionMsftRecovery = new Guid("de94bba4-06d1-4d40-a16a-bfd50179d6ac");
        /// Storage Spaces Partition GUID
        public static readonly Guid PartitionStorageSpaces = new Guid("e75caf8f-f680-4cee-afa3-b001e56efc2d");
        /// Linux LVM Partition
        public static readonly Guid PartitionLinuxLvm = new Guid("E6D6D379-F507-44C2-A23C-238F2A3DF928");
        /// Linux RAID Partition
        public static readonly Guid PartitionLinuxRaid = new Guid("A19D880F-05FC-4D3B-A006-743F0F84911E");
        /// Linux LUKS Partition
        public static readonly Guid PartitionLinuxLuks = new Guid("CA7D7CCB-63ED-4C53-861C-1742536059CC");
        /// Default/Unknown Partition type
        public static readonly Guid UnknownPartition = new Guid("caddebf1-4400-4de8-b103-12117dcf3ccf");
    }
}
