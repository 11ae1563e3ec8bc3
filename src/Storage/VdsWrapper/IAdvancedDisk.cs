/*
 * Describes disk-level partitioning operations on an IVdsDisk: creating MBR or GPT partitions,
 * changing their type or attributes, cleaning the disk and bringing it online. Partition creation
 * and cleaning are split into Begin and End calls that take a callback and caller state. This
 * follows the .NET asynchronous pattern: a caller starts the work with a Begin call and completes
 * it later by passing the IAsyncResult to the matching End call.
 */
namespace Replay.Common.Implementation.Storage.VdsWrapper
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using Microsoft.Storage.Vds;

    public interface IAdvancedDisk
    {
        IVdsDisk Disk { get; }
        Async BeginCreatePartitionGpt(ulong offset, 
            ulong size, 
            uint align, 
            ulong gptAttributes,
            Guid gptPartitionType, 
            Guid gptPartitionId, 
            AsyncCallback callback, 
            object? state);

        Async BeginCreatePartitionMbr(ulong offset, 
            ulong size, 
            uint align, 
            byte mbrPartitionType, 
            bool bootIndicator, 
            AsyncCallback callback,
            object? state);
        
        /// <summary>
        /// Completes a creation started by either Begin method, returning the new partition, which
        /// may be null, and its volume id through out parameters.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "1#",
            Justification = "out is good")]
        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "2#",
            Justification = "out is good")]
        void EndCreatePartition(IAsyncResult asyncResult,
            out IVdsPartition? partition,
            out Guid volumeId);

        /// <summary>
        /// These calls identify the partition by its byte offset on the disk, not by a partition
        /// object.
        /// </summary>
        void ChangePartitionType(ulong offset, bool force, byte mbrType, Guid gptType);
        void ChangeAttributesMbr(ulong offset, bool bootIndicator);
        void ChangeAttributesGpt(ulong offset, ulong attributes);
        Async BeginCleanDisk(uint force, uint forceOem, uint fullClear, AsyncCallback callback, object? state);
        void EndCleanDisk(IAsyncResult asyncResult);
        void Online();
    }
}
