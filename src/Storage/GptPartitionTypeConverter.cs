/*
 * Translates a GPT partition type GUID into the nearest MBR PartitionType by checking known GUIDs
 * in turn; the first match wins, and anything unrecognized becomes PartitionType.Empty.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Contracts.Win32Api.NativeTypes;

namespace Replay.Common.Implementation.Storage
{
    public static class GptPartitionTypeConverter
    {
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "guid", Justification = "It's correct")]
        public static PartitionType ToMbrPartitionType(Guid gptGuid, bool useFakeValues = false)
        {
            if (gptGuid == GptPartitionType.PartitionLinuxFileSystemData) return PartitionType.Linux;
            if (gptGuid == GptPartitionType.PartitionLinuxSwap) return PartitionType.LinuxSwap;
            if (gptGuid == GptPartitionType.PartitionLinuxLvm) return PartitionType.PartitionLinuxLvm;
            if (gptGuid == GptPartitionType.PartitionLinuxRaid) return PartitionType.LinuxRaid;
            if (gptGuid == GptPartitionType.PartitionLinuxLuks) return PartitionType.LinuxLuks;
            if (gptGuid == GptPartitionType.PartitionSystem) return PartitionType.PartitionSystem;
            if (gptGuid == GptPartitionType.PartitionRecovery) return PartitionType.WindowsRecovery;
            // Basic data maps to Ntfs whatever file system the partition actually holds.
            if (gptGuid == GptPartitionType.PartitionBasicData) return PartitionType.Ntfs;
            if (gptGuid == GptPartitionType.PartitionMsftReserved) return PartitionType.PartitionNTFT;
            if (gptGuid == GptPartitionType.PartitionLdmData) return PartitionType.PartitionLdmData;
            // BIOS boot maps to Fat32 only when useFakeValues is true; with the default false it
            // falls through to Empty.
            if (gptGuid == GptPartitionType.PartitionBiosBoot && useFakeValues) return PartitionType.Fat32;

            // Also returned for Guid.Empty and for any GUID not listed above.
            return PartitionType.Empty;
        }
    }
}
