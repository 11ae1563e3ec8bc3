/*
 * Adapts a VDS disk's advanced SDK disk object to IAdvancedDisk. It forwards partition creation,
 * partition type and attribute changes, disk cleaning and bringing the disk online. The
 * constructor takes the SDK object once, and every later call goes through it. Partition creation
 * and cleaning follow the Begin/End asynchronous pattern: the IAsyncResult from a Begin call is
 * passed to the matching End call. EndCreatePartition turns the resulting SDK partition into an
 * MBR or GPT wrapper through VdsPartitionFactory.
 */
using System;
using Microsoft.Storage.Vds;
using SdkAdvancedDisk = Microsoft.Storage.Vds.Advanced.AdvancedDisk;
using SdkGptPartition = Microsoft.Storage.Vds.Advanced.GptPartition;
using SdkMbrPartition = Microsoft.Storage.Vds.Advanced.MbrPartition;
using SdkPartition = Microsoft.Storage.Vds.Advanced.Partition;

namespace Replay.Common.Implementation.Storage.VdsWrapper
{
    public class AdvancedDisk : IAdvancedDisk
    {
        public AdvancedDisk(IVdsDisk disk)
        {
            _disk = disk;
            // If VdsApiDisk is not an SDK advanced disk, the cast yields null, so construction
            // fails here instead of at a later call.
            _advancedDisk = disk.VdsApiDisk as SdkAdvancedDisk;
            if (_advancedDisk == null)
            {
                throw new InvalidOperationException("Cannot find advanced disk");
            }
        }

        public IVdsDisk Disk => _disk;

        /// <summary>
        /// Offset, size, alignment and GPT identifiers go to the SDK unchanged, and the operation
        /// is completed through EndCreatePartition.
        /// </summary>
        public Async BeginCreatePartitionGpt(ulong offset, ulong size, uint align, ulong gptAttributes,
                                             Guid gptPartitionType, Guid gptPartitionId, AsyncCallback callback,
                                             object state)
        {
            return _advancedDisk.BeginCreatePartitionGpt(offset, size, align, gptAttributes,
                gptPartitionType, gptPartitionId, callback, state);
        }


        public Async BeginCreatePartitionMbr(ulong offset, ulong size, uint align, byte mbrPartitionType,
                                             bool bootIndicator, AsyncCallback callback, object state)
        {
            return _advancedDisk.BeginCreatePartitionMbr(offset, size, align, mbrPartitionType, bootIndicator,
                callback, state);
        }

        /// <summary>
        /// Takes the IAsyncResult returned by BeginCreatePartitionGpt or BeginCreatePartitionMbr.
        /// The new partition is wrapped according to its style, so a style other than MBR or GPT
        /// throws InvalidOperationException.
        /// </summary>
        public void EndCreatePartition(IAsyncResult asyncResult, out IVdsPartition partition, out Guid volumeId)
        {
            SdkPartition advPartition;
            _advancedDisk.EndCreatePartition(asyncResult, out advPartition, out volumeId);
            partition = VdsPartitionFactory.CreatePartition(advPartition);
        }

        public void ChangePartitionType(ulong offset, bool force, byte mbrType, Guid gptType)
        {
            _advancedDisk.ChangePartitionType(offset, force, mbrType, gptType);
        }

        public void ChangeAttributesMbr(ulong offset, bool bootIndicator)
        {
            _advancedDisk.ChangeAttributesMbr(offset, bootIndicator);
        }

        public void ChangeAttributesGpt(ulong offset, ulong attributes)
        {
            _advancedDisk.ChangeAttributesGpt(offset, attributes);
        }

        public Async BeginCleanDisk(uint force, uint forceOem, uint fullClear, AsyncCallback callback, object state)
        {
            return _advancedDisk.BeginCleanDisk(force, forceOem, fullClear, callback, state);
        }

        public void EndCleanDisk(IAsyncResult asyncResult)
        {
            _advancedDisk.EndCleanDisk(asyncResult);
        }

        public void Online()
        {
            _advancedDisk.Online();
        }

        private readonly SdkAdvancedDisk _advancedDisk;
        private readonly IVdsDisk _disk;
    }
}
