/*
 * Manages partitions and volumes for one disk through a software provider. It reports the disk's
 * partition style and its partitions and, for MBR, the extended and logical partitions. It also
 * creates or deletes partitions and volumes and looks up volume metadata. Because it is
 * IDisposable, whoever obtains an instance owns it and must dispose it.
 */
namespace Replay.Common.Implementation.Storage.VdsWrapper
{
    using Replay.Common.Contracts.Storage;
    using Replay.Common.Contracts.Win32Api.NativeTypes;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    public interface IPartitionsHelper : IDisposable
    {
        bool IsInitialized { get; }
        IVdsSoftwareProvider Provider { get; }
        PartitionStyle PartitionStyle { get; }
        IEnumerable<IVdsPartition> Partitions { get; }
        /// <summary>
        /// The type is nullable, so callers must handle getting no extended partition back.
        /// </summary>
        IVdsMbrPartition? ExtendedPartition { get; }
        IEnumerable<IVdsMbrPartition> LogicalPartitions { get; }

        /// <summary>
        /// A volume can be looked up either by its volume id or by a disk number and byte offset
        /// pair.
        /// </summary>
        IVolumeMetadata GetVolume(Guid volumeId);
        IVolumeMetadata GetVolume(uint diskNumber, ulong offset);
        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "1#",
            Justification = "out is good")]
        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "2#",
            Justification = "out is good")]
        void CreateSimpleVolume(ulong size, 
            out IVdsPartition? partition, 
            out IVdsVolume? volume);

        void DeleteExtendedPartition();
        /// <summary>
        /// This is the MBR path, taking an MBR PartitionType and a boot flag. CreateGptPartition
        /// below takes a GPT type GUID and attributes instead and returns no outputs.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "4#",
    Justification = "out is good")]
        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "5#",
    Justification = "out is good")]
        void CreatePrimaryPartition(ulong offset,
            ulong size,
            bool isBootable,
            PartitionType partitionType,
            out IVdsPartition? correspondingPartition,
            out IVdsVolume ? volume);

        void CreateGptPartition(ulong offset,
            ulong size,
            Guid partitionType,
            GptAttributes gptAttributes);

        void ChangePartitionType(IVdsPartition partition, bool force, byte mbrType, Guid gptType);
    }
}
