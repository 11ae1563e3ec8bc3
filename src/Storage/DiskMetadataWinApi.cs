/*
 * Finds the on-disk sectors that hold Extended Boot Records for each MBR extended partition entry,
 * returning a map from absolute sector offset to sector count. GetExtendedPartitionMetadata takes
 * each extended partition entry from Partitions and hands it to ReadEbrMetadata. That method opens
 * the disk by Name through IWin32, follows the linked EBR chain record by record, and marshals
 * each record into an ExtendedBootRecord. Sector conversions use BytesPerSector, and the default
 * span uses SectorsPerTrack, both from the base class. On any exception the whole result is
 * replaced by the base class's ExtendedPartitionMetadata.
 */
#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using Replay.Common.Contracts.Win32Api;
using Replay.Common.Contracts.Win32Api.NativeTypes;
using Replay.Common.Implementation.Storage.WinApiWrapper;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Storage.Win32Api;
using Replay.Logging;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Implementation.Buffers;

namespace Replay.Common.Implementation.Storage
{
    public class DiskMetadataWinApi : DiskMetadataBase<VolumeMetadataWinApi>
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IWin32 _win32;

        public DiskMetadataWinApi(IWinApiDisk winApiDisk, IStorageMetadata storageMetadata, IWin32 win32)
            : base(winApiDisk, storageMetadata)
        {
            _win32 = win32;
        }

        public override Dictionary<ulong, ulong> ExtendedPartitionMetadata
        {
            // Nothing is cached, so every read of this property rereads the EBR chains from the
            // disk.
            get { return GetExtendedPartitionMetadata(); }
        }

        /// <summary>
        /// Steps:
        /// For each extended partition:
        ///     discard extended partitions that were already read
        ///     read metadata for the extended partition
        ///     add metadata to collection
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "That`s correct")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "SetFilePointerEx", Justification = "It`s a name of the method")]
        private Dictionary<ulong, ulong> GetExtendedPartitionMetadata()
        {
            Dictionary<ulong, ulong> extendedPartitionMetadata = new Dictionary<ulong, ulong>();

            try
            {
                // Only MBR entries typed Extended or ExtendedChs start a chain; a disk with none
                // returns an empty dictionary.
                List<PartitionInfoMbr> extendedPartitions = Partitions.OfType<PartitionInfoMbr>()
                                                        .Where(x => (x.PartitionType == PartitionType.ExtendedChs ||
                                                        x.PartitionType == PartitionType.Extended))
                                                        .ToList();

                // The list works as a queue: each pass takes the head, processes it and removes
                // it, and the loop ends once the list is empty.
                while (true)
                {
                    PartitionInfoMbr extendedPartitionEntry = extendedPartitions.FirstOrDefault();
                    if (extendedPartitionEntry == null)
                    {
                        break;
                    }

                    // Byte offset to sector, e.g. a start at byte 1,048,576 on 512-byte sectors
                    // gives 2048, the same key its first EBR receives in ReadEbrMetadata.
                    ulong extendedPartitionLocation = extendedPartitionEntry.StartingOffset / BytesPerSector;
                    // If a chain head's first EBR was already recorded while walking an earlier
                    // chain, the head is dropped without rereading the disk.
                    if (extendedPartitionMetadata.ContainsKey(extendedPartitionLocation))
                    {
                        extendedPartitions.Remove(extendedPartitionEntry);
                        continue;
                    }

                    Dictionary<ulong, ulong> ebrMetadata = ReadEbrMetadata(extendedPartitionEntry);
                    foreach (KeyValuePair<ulong, ulong> kvp in ebrMetadata)
                    {
                        // Add throws on a key already present, which lands in the catch below and
                        // discards everything gathered so far.
                        extendedPartitionMetadata.Add(kvp.Key, kvp.Value);
                    }

                    extendedPartitions.Remove(extendedPartitionEntry);
                }
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Cannot get extended partition metadata");
                // Any failure in opening, reading, marshalling or adding keys falls back to the
                // base class value.
                extendedPartitionMetadata = base.ExtendedPartitionMetadata;
            }

            return extendedPartitionMetadata;
        }

        /// <summary>
        /// Get sector offsets and lengths of the metadata held in the Extended Boot Records
        /// </summary>
        private Dictionary<ulong, ulong> ReadEbrMetadata(PartitionInfoMbr partitionInfoMbr)
        {
            Dictionary<ulong, ulong> ebrMetadata = new Dictionary<ulong, ulong>();

            // Next-EBR pointers inside each record are sector offsets relative to this start, so
            // it is kept to turn them back into absolute byte positions.
            long extendedPartitionStartingOffset = (long)partitionInfoMbr.StartingOffset;

            using (INativeIOReader reader = _win32.OpenFileForRead(Name, false))
            {
                long nextEbrOffset = extendedPartitionStartingOffset;

                // Each read fetches exactly the marshalled size of ExtendedBootRecord, and the
                // same array is reused for every record in the chain.
                int bufferSize = Marshal.SizeOf(typeof(ExtendedBootRecord));
                byte[] ebrData = new byte[bufferSize];

                while (true)
                {
                    using (AdHocBuffer<byte> ebrDataBuffer = new AdHocBuffer<byte>(ebrData))
                    {
                        Task<NativeIOOp> readTask = reader.StartRead(ebrDataBuffer, 0, (ulong)nextEbrOffset, (ulong)ebrDataBuffer.Length, null);
                        // The read is waited on synchronously so that ebrData is filled before it
                        // is pinned and parsed.
                        readTask.Wait();
                    }

                    // Pinning gives PtrToStructure a fixed address; the finally block frees the
                    // handle on every path, including the breaks.
                    GCHandle handle = GCHandle.Alloc(ebrData, GCHandleType.Pinned);
                    try
                    {
                        IntPtr pointer = new IntPtr(handle.AddrOfPinnedObject().ToInt64());
                        ExtendedBootRecord ebr = (ExtendedBootRecord)Marshal.PtrToStructure(pointer, typeof(ExtendedBootRecord));

                        // A missing 0xAA55 boot signature ends the walk, and the records collected
                        // so far are still returned.
                        if (ebr.Signature != 0xAA55)
                        {
                            _logger.Trace(
                                        "EBR signature is not valid. Expecting 0x{0:x}, got 0x{1:x}. Skipping it.",
                                        (ushort)0xAA55,
                                        ebr.Signature);

                            break;
                        }

                        ulong length = SectorsPerTrack;

                        // The EBR's position inside the extended partition, in sectors, so that it
                        // shares a base with the next-EBR pointer.
                        ulong relativeOffset = (ulong)(nextEbrOffset - extendedPartitionStartingOffset);
                        relativeOffset = relativeOffset / BytesPerSector;
                        // drive Left relative offset of Data partition & data parition length = relative offset of next extended partition
                        // OR drive last 1 track or for Extended partition if next partition entry details are invalid
                        ulong endOffsetOfDataPartition = (ebr.DataPartitionEntry.StartSectorOffset +
                                                          ebr.DataPartitionEntry.SectorLength +
                                                          relativeOffset);

                        ulong metadataOffset = (ulong)nextEbrOffset / BytesPerSector;
                        _logger.Trace("Metadata offset: {0}, Length: {1}", metadataOffset, length);

                        // Example: an EBR at relative sector 0 whose data starts at 63 with length
                        // 1000 ends at 1063; if the next pointer is 1063 or 0, length becomes 63,
                        // the gap up to the data partition, instead of one track.
                        if ((ebr.NextExtendedPartitionEntry.StartSectorOffset == 0 ||
                            endOffsetOfDataPartition == ebr.NextExtendedPartitionEntry.StartSectorOffset) && !ebrMetadata.ContainsKey(metadataOffset))
                        {
                            length = ebr.DataPartitionEntry.StartSectorOffset;
                        }

                        // Add throws if a chain loops back to an offset already stored; the
                        // caller's catch handles that.
                        ebrMetadata.Add(metadataOffset, length);

                        // Example: a next pointer of 0 ends the chain, and so does a data start of
                        // 63 paired with a next pointer of 40, which points backwards.
                        if (ebr.NextExtendedPartitionEntry.StartSectorOffset == 0 ||
                            ebr.DataPartitionEntry.StartSectorOffset >
                            ebr.NextExtendedPartitionEntry.StartSectorOffset)
                        {
                            // break if this is the last extended partition entry or if this extended partition has been along the disk
                            break;
                        }

                        //set the next ebr location
                        nextEbrOffset = (long)((ulong)ebr.NextExtendedPartitionEntry.StartSectorOffset * BytesPerSector) + extendedPartitionStartingOffset;
                    }
                    finally
                    {
                        handle.Free();
                    }
                }
            }

            return ebrMetadata;
        }
    }
}
